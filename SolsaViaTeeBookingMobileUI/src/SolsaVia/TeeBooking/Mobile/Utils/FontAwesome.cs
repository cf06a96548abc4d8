namespace SolsaVia.TeeBooking.Mobile.Utils
{
    // Glyphs of the FontAwesome icon font that the app's texts hold.
    public static class FontAwesome
    {
        /// <summary>
        /// Code points; cast to char when building a text.
        /// </summary>
        public const int GolfBall = 0xF450;
        public const int MapMarker = 0xF3C5;
    }
}
