/*
 * Data for showing a message: an action, a base URL, a URL and the message itself.
 */
namespace SolsaVia.Core.Entities
{
    public class ViewMessageDetail
    {
        public string ViewAction { get; set; }

        public string BaseUrl { get; set; }

        public string Url { get; set; }

        public Message Message { get; set; }
    }
}
