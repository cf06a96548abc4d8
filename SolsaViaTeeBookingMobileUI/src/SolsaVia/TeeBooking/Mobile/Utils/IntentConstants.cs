/*
 * Central set of string keys for Intent extras, so the code that writes an extra and the code that
 * reads it use the same name; every value carries a "solsavia." prefix.
 */
namespace SolsaVia.TeeBooking.Mobile.Utils
{
    /// <summary>
    /// Being const, each value is compiled into every use site; changing a value changes the key,
    /// so extras already written under the old string would no longer be found.
    /// </summary>
    internal static class IntentConstants
{
        internal const string AutoBooking = "solsavia.autoBooking";
        internal const string Booking = "solsavia.booking";
        internal const string BookingState = "solsavia.bookingState";
        internal const string Club = "solsavia.club";
        internal const string ClubAddress = "solsavia.clubAddress";
        internal const string ClubAvailabilities = "solsavia.clubAvailabilities";
        internal const string ClubId = "solsavia.clubId";
        internal const string ClubSearchResult = "solsavia.clubSearchResult";
        internal const string ClubSearchResultType = "solsavia.clubSearchResultType";
        internal const string Course = "solsavia.course";
        internal const string CourseId = "solsavia.courseId";
        internal const string Date = "solsavia.date";
        internal const string DismissIfGuest = "solsavia.dismissIfGuest";
        internal const string FeePaymentType = "solsavia.feePaymentType";
        /// <summary>
        /// Bundle keys are case-sensitive, so "solsavia.greenfee" and "solsavia.greenFeePayment"
        /// are unrelated keys; values must be copied exactly, never normalised.
        /// </summary>
        internal const string GreenFee = "solsavia.greenfee";
        internal const string GreenFeePayment = "solsavia.greenFeePayment";
        internal const string GreenFeePaymentState = "solsavia.greenfeepaymentState";
        /// <summary>
        /// The ".receipt" suffix is only part of the key string; Android extras have no nesting, so
        /// this is a flat key like the rest.
        /// </summary>
        internal const string GreenFeePaymentReceipt = "solsavia.greenFeePayment.receipt";
        internal const string IsMember = "solsavia.isMember";
        internal const string IsNineHole = "solsavia.isNineHole";
        internal const string IsSpecial = "solsavia.isSpecial";
        internal const string Launch = "solsavia.launch";
        internal const string Location = "solsavia.location";
        internal const string Logout = "solsavia.logout";
        internal const string Message = "solsavia.message";
        internal const string NavigateToBookings = "solsavia.navigateToBookings";
        internal const string NavigateToClubs = "solsavia.navigateToClubs";
        internal const string Player = "solsavia.player";
        internal const string Signature = "solsavia.signature";
        internal const string Url = "solsavia.url";
        /// <summary>
        /// These three are written by the push-notification handler for bulk-email messages: the
        /// flag plus the email code and id, both stored as ints, so readers must fetch them with
        /// int getters.
        /// </summary>
        internal const string EmailCode = "solsavia.emailCode";
        internal const string EmailId = "solsavia.emailId";
        internal const string IsBulkEmail = "solsavia.isBulkEmail";
        
        /// <summary>
        /// MessageId is a separate key from EmailId; the bulk-email notification path sets only
        /// EmailId.
        /// </summary>
        internal const string MessageId = "solsavia.messageId";
        internal const string AccountTransactionId = "solsavia.account.transactionId";
        internal const string Scorecard = "solsavia.scorecard";
        internal const string ScorecardId = "solsavia.scorecardId";
        internal const string ScorecardIsEditMode = "solsavia.scorecard.isEditMode";
        internal const string HoleIndex = "solsavia.holeIndex";
        internal const string Marker = "solsavia.marker";
        internal const string NavigateToCreateScorecard = "solsavia.navigateToCreateScorecard";
        internal const string NavigateToRoundSetup = "solsavia.navigateToRoundSetup";
        internal const string NavigateToScoreEntry = "solsavia.navigateToScoreEntry";
        internal const string NavigateToScorecard = "solsavia.navigateToScorecard";
        internal const string NavigateToSubmitScores = "solsavia.navigateToSubmitScores";
    }
}
