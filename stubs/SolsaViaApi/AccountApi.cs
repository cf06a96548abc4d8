// Replacement of the SolsaVia API server for local runs: sign-in, profile, account, messages, notifications and check-ins.
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace SolsaVia.Api
{
    internal static class AccountApi
    {
        public static void Map(WebApplication app, Store store)
        {
            void Post(string path, Func<Call, Store, object> handler) => ApiServer.Map(app, store, "POST", path, handler);
            void Get(string path, Func<Call, Store, object> handler) => ApiServer.Map(app, store, "GET", path, handler);
            void Put(string path, Func<Call, Store, object> handler) => ApiServer.Map(app, store, "PUT", path, handler);

            Post("auth/credentials-token", (c, s) =>
            {
                Member member = s.Members.Find(m => m.Number == c.Str("username")?.Trim());
                if (member == null || member.Password != c.Str("password"))
                    throw new ApiException(400, "InvalidUsernameOrPasswordException", "The member number or password is incorrect.");
                if (!member.Affiliated)
                    throw new ApiException(403, "AffiliatedMembersOnlyException", "Only members affiliated to a club can sign in.");
                return new { Token = ApiServer.IssueToken(s, member) };
            });
            Post("auth/renew-token", (c, s) => new { Token = ApiServer.IssueToken(s, ApiServer.RenewableUser(s, c.Str("renewToken"))) });
            Get("auth/logout", (c, s) =>
            {
                if (c.User != null)
                    ApiServer.Revoke(c, s);
                return null;
            });
            Post("auth/change-password", (c, s) =>
            {
                Member member = c.RequireUser();
                if (member.Password != c.Str("currentpassword"))
                    throw new ApiException(400, "InvalidUsernameOrPasswordException", "The current password is incorrect.");
                if ((c.Str("password") ?? "").Length < 6)
                    throw new ApiException(400, "PasswordValidationException", "The new password needs at least 6 characters.");
                member.Password = c.Str("password");
                return null;
            });

            Get("user/user-details", (c, s) =>
            {
                Member m = c.RequireUser();
                return new
                {
                    m.Dob,
                    Clubs = s.Clubs.Where(club => club.Id == m.HomeClubId).Select(club => s.ClubJson(club, m)),
                    m.Gender,
                    m.Name,
                    m.Email,
                    m.Address,
                    PhoneNumber = m.Phone,
                };
            });

            Get("accounts/transaction/{id}", (c, s) =>
            {
                c.RequireUser();
                FeePayment p = s.FeePayments.Find(x => x.Id == c.Int("id") && x.Paid && x.Owner == c.Owner) ?? throw Store.NotFound("The transaction");
                return new
                {
                    AccountTransaction = new
                    {
                        p.Id,
                        Club = p.Club.Name,
                        TranDate = p.Time,
                        Description = "Green fees",
                        Amount = p.Total,
                        AmountText = $"${p.Total:0.00}",
                        Balance = 0m,
                        BalanceText = "$0.00",
                        BalanceAsAtUtc = DateTime.UtcNow,
                        LoyaltyPoints = p.Lines.Select((l, i) => new { LineNo = i + 1, Description = l.Fee.Name, Amount = Math.Floor(l.Fee.GreenFee / 10), AmountText = $"{Math.Floor(l.Fee.GreenFee / 10)} points" }),
                    },
                };
            });

            Get("messages", (c, s) =>
            {
                var messages = Inbox(c, s).Where(m => c.Int("rangeFromMessageId") is not int from || m.Id < from).ToList();
                int count = c.Int("numberOfMessages") ?? 20;
                return new { Messages = messages.Take(count).Select(MessageJson), HaveMoreMessages = messages.Count > count };
            });
            Get("messages/unread-count", (c, s) => new { Count = Inbox(c, s).Count(m => !m.Read) });
            Put("messages/mark-as-read", (c, s) =>
            {
                Inbox(c, s).ToList().ForEach(m => m.Read = true);
                return null;
            });
            Put("messages/{id}/mark-as-read", (c, s) => Mark(c, s, m => m.Read = true));
            Put("messages/{id}/mark-as-unread", (c, s) => Mark(c, s, m => m.Read = false));
            Put("messages/{id}/mark-as-deleted", (c, s) => Mark(c, s, m => m.Deleted = true));
            Put("messages/{id}/undo-mark-as-deleted", (c, s) => Mark(c, s, m => m.Deleted = false));
            Get("messages/message-types", (c, s) =>
            {
                Member user = c.RequireUser();
                return new { PassportMessageTypes = s.MessageTypes.Select(t => new { Id = (int) t["Id"], Name = (string) t["Name"], Enabled = !s.DisabledMessageTypes.Contains((user.PassportId, (int) t["Id"])) }) };
            });
            Put("messages/message-types/{id}", (c, s) => SetType(c, s, true));
            ApiServer.Map(app, store, "DELETE", "messages/message-types/{id}", (c, s) => SetType(c, s, false));
            Post("messages/view/{id}", (c, s) => View(c, s, c.Int("id"), null));
            Post("messages/view-email/{id}/{code}", (c, s) => View(c, s, c.Int("id"), c.Int("code")));
            // An email's page, which its link opens: its code lets anyone who has the link read it.
            app.MapGet("/email/{id}/{code}", (int id, int code) =>
            {
                lock (store)
                {
                    MessageRec m = store.Messages.Find(x => x.Id == id && x.Code == code);
                    return m == null ? Results.NotFound()
                        : Results.Content($"<html><head><title>{WebUtility.HtmlEncode(m.SenderName)}</title></head><body><p>{WebUtility.HtmlEncode(m.Text)}</p></body></html>", "text/html");
                }
            });
            Post("notifications/register", (c, s) =>
            {
                s.DeviceTokens[c.Str("unique_id") ?? c.ClientId] = c.Str("device_token");
                return null;
            });
            Post("notifications/unregister", (c, s) =>
            {
                s.DeviceTokens.Remove(c.Str("unique_id") ?? c.ClientId);
                return null;
            });

            Get("registration/check-in-status", (c, s) =>
            {
                CheckIn checkIn = s.CheckInOf(c.Owner);
                if (checkIn == null)
                    return new { IsCheckedIn = false };
                return new { IsCheckedIn = true, LocationText = checkIn.Club.Name + (checkIn.Course != null ? ", " + checkIn.Course.Name : ""), CheckedInSinceUTC = checkIn.Time, checkIn.Purpose };
            });
            Post("registration/visitor-check-in", (c, s) =>
            {
                Club club = s.Club(c.Int("ClubId"));
                var checkIn = new CheckIn
                {
                    Owner = c.Owner,
                    Club = club,
                    Course = c.Int("CourseId") is int courseId ? club.Courses.Find(x => x.Id == courseId) ?? throw Store.NotFound("The course") : null,
                    Name = c.Str("Name") ?? c.User?.Name,
                    Email = c.Str("EmailAddress"),
                    Phone = c.Str("PhoneNumber"),
                    Address = c.Str("Address"),
                    Purpose = c.Str("Purpose"),
                    Time = DateTime.UtcNow,
                };
                string problem = string.IsNullOrWhiteSpace(checkIn.Name) ? "Enter your name."
                    : string.IsNullOrWhiteSpace(checkIn.Email) && string.IsNullOrWhiteSpace(checkIn.Phone) ? "Enter an email address or phone number."
                    : checkIn.Purpose != "PLAYING_GOLF" && checkIn.Purpose != "VISITING_CLUB_FACILITIES" ? "Choose the purpose of the visit."
                    : null;
                if (problem != null)
                    return new { Success = false, Message = problem };
                s.CheckIns.Add(checkIn);
                return new { Success = true, Message = "You are checked in at " + club.Name + "." };
            });
        }

        static System.Collections.Generic.IEnumerable<MessageRec> Inbox(Call c, Store s)
        {
            Member user = c.RequireUser();
            return s.Messages.Where(m => m.To == user.PassportId && !m.Deleted).OrderByDescending(m => m.Id);
        }

        static object Mark(Call c, Store s, Action<MessageRec> change)
        {
            Member user = c.RequireUser();
            change(s.Messages.Find(m => m.Id == c.Int("id") && m.To == user.PassportId) ?? throw Store.NotFound("The message"));
            return null;
        }

        static object SetType(Call c, Store s, bool enabled)
        {
            Member user = c.RequireUser();
            int id = c.Int("id") ?? 0;
            if (!s.MessageTypes.Any(t => (int) t["Id"] == id))
                throw Store.NotFound("The message type");
            if (enabled)
                s.DisabledMessageTypes.Remove((user.PassportId, id));
            else
                s.DisabledMessageTypes.Add((user.PassportId, id));
            return null;
        }

        // A message of the list, or an email by its code, which is viewed at its page.
        static object View(Call c, Store s, int? id, int? emailCode)
        {
            Member user = c.RequireUser();
            MessageRec message = s.Messages.Find(m => m.Id == id && m.To == user.PassportId && (emailCode == null || m.Code == emailCode)) ?? throw Store.NotFound("The message");
            message.Read = true;
            if (emailCode != null)
                return new { ViewAction = "Url", BaseUrl = $"https://localhost:{s.Port}/", Url = $"email/{message.Id}/{message.Code}", Message = MessageJson(message) };
            return new { ViewAction = "Message", BaseUrl = (string) null, Url = (string) null, Message = MessageJson(message) };
        }

        static JObject MessageJson(MessageRec m) => new JObject
        {
            ["Id"] = m.Id,
            ["CreationDate"] = m.Created,
            ["Read"] = m.Read,
            ["SenderName"] = m.SenderName,
            ["Text"] = m.Text,
            ["TypeId"] = m.TypeId,
        };
    }
}
