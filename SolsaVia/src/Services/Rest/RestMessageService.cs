/*
 * Handles the message and push-notification endpoints: listing and toggling message categories,
 * paging through messages, counting unread ones, marking messages read, unread, deleted or
 * restored, fetching message and email views, and registering or unregistering the device. Every
 * call first runs EnsureAuthorizationHeader and then sends its request. A failed send is rethrown
 * as whatever WrapIfNetworkException returns. The JSON reply is parsed by GetResult before the
 * needed field is picked out. The mark operations share MarkAsync, which issues a PUT with no
 * body. The device calls identify the install by AppContext.UniqueId.
 */
using SolsaVia.Core;
using SolsaVia.Core.Entities;
using SolsaVia.Resources;
using SolsaVia.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services.Rest
{
    public class RestMessageService : RestService, IMessageService
    {
        /// <summary>
        /// The base address is not changed here, so every request path spells out its own messages/
        /// or notifications/ prefix.
        /// </summary>
        public RestMessageService(ISecurityContext securityContext, IAppContext appContext, IDictionary<string, string> config)
            : base(securityContext, appContext, config)
        {
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<IList<MessageCategoryInfo>> GetMessageCategoriesAsync(CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await Client.GetAsync("messages/message-types", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                // Categories arrive under PassportMessageTypes. A missing field yields null rather
                // than an empty list.
                return result["PassportMessageTypes"]?.ToObject<IList<MessageCategoryInfo>>();
            }
        }

        /// <summary>
        /// Pages through messages: count is the page size, and startMessageId, when given, becomes
        /// rangeFromMessageId. A null start passes the check because a lifted comparison against
        /// null is false. A count of zero is accepted.
        /// </summary>
        public async Task<(IList<Message> messages, bool hasNext)> GetMessagesAsync(int? startMessageId, int count, CancellationToken cancellationToken)
        {
            if (startMessageId < 0)
                throw new ArgumentOutOfRangeException(nameof(startMessageId), startMessageId, Strings.ArgNonNegativeNumberRequired);

            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), count, Strings.ArgNonNegativeNumberRequired);

            // A null start interpolates as empty text. With count 20 and start 105 the path is
            // messages?numberOfMessages=20&rangeFromMessageId=105; with a null start it is
            // messages?numberOfMessages=20.
            string requestUri = $"messages?numberOfMessages={count}{(startMessageId.HasValue ? $"&rangeFromMessageId={startMessageId}" : null)}";

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await Client.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                // The message list becomes null when the field is absent. The HaveMoreMessages
                // flag on the next line is read without that guard.
                IList<Message> messages = result["Messages"]?.ToObject<IList<Message>>();
                bool hasMore = result["HaveMoreMessages"].Value<bool>();

                return (messages, hasMore);
            }
        }

        public async Task<int> GetUnreadMessageCountAsync(CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await Client.GetAsync("messages/unread-count", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                return result["Count"].Value<int>();
            }
        }

        /// <summary>
        /// Has no id check because it targets the collection path messages/mark-as-read instead of
        /// a single message.
        /// </summary>
        public Task MarkAsReadAsync(CancellationToken cancellationToken)
        {
            return MarkAsync("messages/mark-as-read", cancellationToken);
        }

        /// <summary>
        /// This method is not async, so a negative id throws ArgumentOutOfRangeException straight
        /// from the call rather than through the returned task. The other id-taking mark methods
        /// behave the same way.
        /// </summary>
        public Task MarkAsReadAsync(int messageId, CancellationToken cancellationToken)
        {
            if (messageId < 0)
                throw new ArgumentOutOfRangeException(nameof(messageId), messageId, Strings.ArgNonNegativeNumberRequired);

            return MarkAsync($"messages/{messageId}/mark-as-read", cancellationToken);
        }

        public Task MarkAsUnreadAsync(int messageId, CancellationToken cancellationToken)
        {
            if (messageId < 0)
                throw new ArgumentOutOfRangeException(nameof(messageId), messageId, Strings.ArgNonNegativeNumberRequired);

            return MarkAsync($"messages/{messageId}/mark-as-unread", cancellationToken);
        }

        /// <summary>
        /// Shared by every mark operation. It sends a PUT with no content to the given path and
        /// only awaits GetResult, so the caller gets completion or an exception but no value.
        /// </summary>
        private async Task MarkAsync(string requestUri, CancellationToken cancellationToken)
        {
            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                response = await Client.PutAsync(requestUri, null, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                await GetResult(response).ConfigureAwait(false);
            }
        }

        public async Task RegisterAsync(string deviceToken, CancellationToken cancellationToken)
        {
            if (deviceToken == null)
                throw new ArgumentNullException(nameof(deviceToken));

            // platform keeps only the text before the first space of AppContext.Platform. For "Foo
            // Bar" it sends "Foo", and a value without spaces is sent whole.
            var parameters = new
            {
                device_token = deviceToken,
                platform = AppContext.Platform.Split(' ').First(),
                unique_id = AppContext.UniqueId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("notifications/register", content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                await GetResult(response).ConfigureAwait(false);
            }
        }

        public async Task SetMessageCategoryEnabledAsync(bool enabled, int categoryId, CancellationToken cancellationToken)
        {
            if (categoryId < 0)
                throw new ArgumentOutOfRangeException(nameof(categoryId), categoryId, Strings.ArgNonNegativeNumberRequired);

            string requestUri = $"messages/message-types/{categoryId}";

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            try
            {
                // Enabling a category is a PUT and disabling it is a DELETE on the same path.
                // Because the call is chosen inside the try, a synchronous failure from either one
                // is also wrapped.
                var requestTask = enabled
                    ? Client.PutAsync(requestUri, null, cancellationToken)
                    : Client.DeleteAsync(requestUri, cancellationToken);

                response = await requestTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw WrapIfNetworkException(ex);
            }

            using (response)
            {
                await GetResult(response).ConfigureAwait(false);
            }
        }

        public async Task UnregisterAsync(CancellationToken cancellationToken)
        {
            // Unregistering sends only unique_id, the same identifier RegisterAsync posts, and no
            // device token.
            var parameters = new
            {
                unique_id = AppContext.UniqueId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync("notifications/unregister", content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                await GetResult(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Marks one message as deleted through MarkAsync. UndoMarkAsDeleted below reverses this on
        /// the undo-mark-as-deleted path.
        /// </summary>
        public Task MarkAsDeleted(int messageId, CancellationToken cancellationToken)
        {
            if (messageId < 0)
                throw new ArgumentOutOfRangeException(nameof(messageId), messageId, Strings.ArgNonNegativeNumberRequired);

            return MarkAsync($"messages/{messageId}/mark-as-deleted", cancellationToken);
        }

        public Task UndoMarkAsDeleted(int messageId, CancellationToken cancellationToken)
        {
            if (messageId < 0)
                throw new ArgumentOutOfRangeException(nameof(messageId), messageId, Strings.ArgNonNegativeNumberRequired);

            return MarkAsync($"messages/{messageId}/undo-mark-as-deleted", cancellationToken);
        }

        /// <summary>
        /// Views a message by posting unique_id to messages/view/{id}. The whole parsed reply, not
        /// a single field, is mapped onto ViewMessageDetail. messageId goes into the path without
        /// the range check the mark methods apply.
        /// </summary>
        public async Task<ViewMessageDetail> GetMessageDetails(int messageId, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                unique_id = AppContext.UniqueId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync($"messages/view/{messageId}", content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                // The null-conditional gives null instead of throwing if GetResult hands back
                // null.
                return result?.ToObject<ViewMessageDetail>();
            }
        }

        /// <summary>
        /// Follows the same flow as GetMessageDetails but puts both ids in the path: emailId 12
        /// with emailCode 345 posts to messages/view-email/12/345.
        /// </summary>
        public async Task<ViewMessageDetail> GetEmailViewDetails(int emailId, int emailCode, CancellationToken cancellationToken)
        {
            var parameters = new
            {
                unique_id = AppContext.UniqueId
            };

            string json = JsonConvert.SerializeObject(parameters);

            EnsureAuthorizationHeader();

            HttpResponseMessage response;
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    response = await Client.PostAsync($"messages/view-email/{emailId}/{emailCode}", content, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw WrapIfNetworkException(ex);
                }
            }

            using (response)
            {
                JObject result = await GetResult(response).ConfigureAwait(false);

                return result?.ToObject<ViewMessageDetail>();
            }
        }
    }
}
