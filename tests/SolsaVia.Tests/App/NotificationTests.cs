/*
 * Signs member 1001 in by typing credentials on the login screen and then walks the messages list.
 * The steps cover paging from 11 to 13 rows by scrolling, a two-message delete that is undone, and
 * opening the first message, after which its list text is no longer wrapped in asterisks. It then
 * sends pushes with and without a title and type, and opens the bulk email one from its
 * notification.
 */
using SolsaVia.Tests.Api;
using Xunit;

namespace SolsaVia.Tests.App
{
    // The notifications job through the app's screens on the device, against the API server: member 1001's messages,
    // page after page, two deleted and put back, one read, and a pushed email opened from its notification.
    [Collection(DeviceCollection.Name)]
    public class NotificationTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;

        public NotificationTests(ApiFixture api) => _api = api;

        [Fact]
        public void MemberReadsDeletesAndIsPushedMessages()
        {
            using (var device = _api.StartApp())
            {
                device.Run("type userNameField 1001");
                device.Run("type passwordField golf1001");
                device.Run("tap loginButton");
                var screen = device.Run("tap navigation_messages");
                // The first page shows 11 rows, and scrolling loads more, bringing the list to 13.
                Assert.Contains("messagesRecyclerView (list, 11 rows)", screen);
                // Before the message is opened, the middle part of the row is wrapped in
                // asterisks.
                Assert.Matches(@"\[0\] Riverbend Golf Club \| \*[^*]+\* \| Frost delay", screen);
                Assert.Contains("(list, 13 rows)", device.Run("scroll messagesRecyclerView"));

                device.Run("hold messagesRecyclerView 1");
                // A long press on row 1 starts selection and a second long press adds row 2, so
                // the delete action acts on two messages.
                Assert.Contains("[2] (selected) SolsaVia", device.Run("hold messagesRecyclerView 2"));
                screen = device.Run("menu deleteMessagesAction");
                Assert.Contains("(list, 11 rows)", screen);
                Assert.Contains("snackbar: 2 messages deleted [Undo]", screen);
                // Undo restores both rows and also leaves no row selected.
                screen = device.Run("tap Undo");
                Assert.Contains("(list, 13 rows)", screen);
                Assert.DoesNotContain("(selected)", screen);

                screen = device.Run("item messagesRecyclerView 0");
                Assert.StartsWith("== NotificationDetailActivity: Message", screen);
                Assert.Contains("messageDetailText (TextView) \"Frost delay this morning: the first tee opens at 9am.\"", screen);
                device.Run("back");
                // After the message was opened and the list refreshed, the pattern forbids
                // asterisks, so the row is no longer marked.
                Assert.Matches(@"\[0\] Riverbend Golf Club \| [^*|]+ \| Frost delay", device.Run("refresh messagesRefreshLayout"));

                // A push with only a body raises no notification, while the bulk email pushes with
                // a title do.
                Assert.DoesNotContain("notification:", device.Run("push body=Teetime"));
                Assert.Contains("notification: Hi: Teetime", device.Run("push title=Hi body=Teetime type=bulkemail emailId=11 emailCode=4711"));
                Assert.Contains("notification: Later: News", device.Run("push title=Later body=News type=bulkemail emailId=13 emailCode=4713"));
                screen = device.Run("tap Hi");
                // The tapped notification opens the email in a WebView served from localhost,
                // showing that email's text.
                Assert.Contains("messageDetailWebView (WebView) https://localhost:", screen);
                Assert.Contains("Spring competitions are open for entries.", screen);
            }
        }
    }
}
