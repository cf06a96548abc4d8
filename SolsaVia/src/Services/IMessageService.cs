/*
 * Contract for the user's message inbox. It covers categories and their enabled state, paged
 * message lists, unread counts, read, unread and deleted marks, device registration, and detail
 * lookups returning ViewMessageDetail.
 */
using SolsaVia.Core.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.Services
{
    public interface IMessageService
    {
        Task<IList<MessageCategoryInfo>> GetMessageCategoriesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Returns a page of messages and a hasNext flag. startMessageId is nullable and count sets
        /// how many are asked for.
        /// </summary>
        Task<(IList<Message> messages, bool hasNext)> GetMessagesAsync(int? startMessageId, int count, CancellationToken cancellationToken);

        Task<int> GetUnreadMessageCountAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Two MarkAsReadAsync overloads: one without an id and one for a single message id.
        /// </summary>
        Task MarkAsReadAsync(CancellationToken cancellationToken);

        Task MarkAsReadAsync(int messageId, CancellationToken cancellationToken);

        Task MarkAsUnreadAsync(int messageId, CancellationToken cancellationToken);

        Task RegisterAsync(string deviceToken, CancellationToken cancellationToken);

        Task SetMessageCategoryEnabledAsync(bool enabled, int categoryId, CancellationToken cancellationToken);

        Task UnregisterAsync(CancellationToken cancellationToken);

        /// <summary>
        /// MarkAsDeleted pairs with UndoMarkAsDeleted on the same message id.
        /// </summary>
        Task MarkAsDeleted(int messageId, CancellationToken cancellationToken);

        Task UndoMarkAsDeleted(int messageId, CancellationToken cancellationToken);

        Task<ViewMessageDetail> GetMessageDetails(int messageId, CancellationToken cancellationToken);

        /// <summary>
        /// Email view details need both an email id and an email code.
        /// </summary>
        Task<ViewMessageDetail> GetEmailViewDetails(int emailId, int emailCode, CancellationToken cancellationToken);
    }
}
