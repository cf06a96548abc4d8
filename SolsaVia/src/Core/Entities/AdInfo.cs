using Newtonsoft.Json;

namespace SolsaVia.Core.Entities
{
    public class AdInfo
    {
        /// <summary>
        /// Bound to the JSON field BannerImageURL.
        /// </summary>
        [JsonProperty(PropertyName = "BannerImageURL")]
        public string BannerUrl { get; set; }

        /// <summary>
        /// Null when the payload omits DisplaySeconds.
        /// </summary>
        [JsonProperty(PropertyName = "DisplaySeconds")]
        public int? Duration { get; set; }

        /// <summary>
        /// Identifies the advertisement 
        /// </summary>
        [JsonProperty(PropertyName = "AdContainerId")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "LinkUrl")]
        public string Link { get; set; }

        /// <summary>
        /// Text to be used as the text for the button that opens <see cref="Link"/>.
        /// </summary>
        [JsonProperty(PropertyName = "LinkText")]
        public string Text { get; set; }
    }
}
