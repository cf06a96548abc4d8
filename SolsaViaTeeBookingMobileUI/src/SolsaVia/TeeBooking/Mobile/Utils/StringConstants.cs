/*
 * Holds fixed English text for a COVID-19 check-in notice: the main explanation and a secondary
 * statement for users who are not visiting a golf club.
 */
namespace SolsaVia.TeeBooking.Mobile.Utils
{
    internal static class StringConstants
    {
        public const string Covid19PrimaryText = "To operate safely within public health guidelines, we require you to check-in and register your details upon arrival on-site at a golf club.\n\n" +
                                                 "This conforms with the guidelines set by government in response to COVID-19. Keep safe, stay healthy.";

        public const string Covid19SecondaryText = "I am not visiting a golf club, I am just using the app.";
    }
}
