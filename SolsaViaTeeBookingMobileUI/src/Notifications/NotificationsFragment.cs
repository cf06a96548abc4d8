/*
 * Shows the member's messages in a swipe-to-refresh list, a page of ten at a time, and loads the
 * next page when the last row is scrolled into view. A retained child WorkerFragment owns the
 * message list, the more-pages flag and every service call, and this fragment renders what the
 * worker holds. The worker reports start, completion, results, deletions and errors back through
 * ParentFragment. Those callbacks check View, since the view may be gone by then. Adapter
 * selection events drive the delete menu item. Deleting changes the local list only after the
 * service calls succeed, and an undo snackbar puts the messages back at their former positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Google.Android.Material.Snackbar;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;

namespace SolsaVia.TeeBooking.Mobile.UI.Notifications
{
    // The member's messages, a tab of the main screen: a page at a time, the next one on scrolling to the end. A tap
    // opens a message, a long press selects it, and the selected messages can be deleted, with undo.
    public class NotificationsFragment : BaseFragment
    {
        /// <summary>
        /// Number of messages asked for per request.
        /// </summary>
        private const int PageSize = 10;
        private const string WorkerTag = "WorkerFragment";

        private NotificationAdapter _adapter;
        private TextView _noDataTextView;
        private ProgressBar _progressBar;
        private RecyclerView _recyclerView;
        /// <summary>
        /// Positions into the worker's Messages, replaced on each adapter selection event.
        /// </summary>
        private IList<int> _selectedPositions = new List<int>();
        private Snackbar _snackbar;
        private SwipeRefreshLayout _swipeRefreshLayout;
        private WorkerFragment _workerFragment;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            Activity.SetTitle(Resource.String.menu_messages);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            HasOptionsMenu = true;

            // The child fragment manager ties the worker to this fragment, so the worker's
            // ParentFragment resolves back here.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.menu_notifications, menu);
            // The delete action shows only while something is selected; OnSelectedPositionChanged
            // invalidates the menu to refresh it.
            menu.FindItem(Resource.Id.deleteMessagesAction).SetVisible(_selectedPositions.Count > 0);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_notifications, container, false);
            _noDataTextView = view.FindViewById<TextView>(Resource.Id.messagesNoDataText);
            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.messagesProgressBar);

            _swipeRefreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.messagesRefreshLayout);
            _swipeRefreshLayout.SetColorSchemeColors(Resources.GetIntArray(Resource.Array.swipe_refresh_colors));
            // Pull to refresh reloads the first page.
            _swipeRefreshLayout.Refresh += async (sender, e) => await _workerFragment.GetMessagesAsync(true);

            _adapter = new NotificationAdapter { MultipleSelection = true };
            _adapter.NotificationClicked += OnNotificationClicked;
            _adapter.SelectedPositionChanged += OnSelectedPositionChanged;
            // Messages may still be null here; giving the adapter the worker's current state lets
            // a re-created view show the kept list.
            _adapter.SetNotifications(_workerFragment.Messages, _workerFragment.HasMoreMessages);

            _recyclerView = view.FindViewById<RecyclerView>(Resource.Id.messagesRecyclerView);
            _recyclerView.AddItemDecoration(new DividerItemDecoration(Context, DividerItemDecoration.Vertical));
            _recyclerView.SetLayoutManager(new LinearLayoutManager(Context));
            _recyclerView.AddOnScrollListener(new ScrollListener(OnRecyclerViewScrolled));
            _recyclerView.SetAdapter(_adapter);

            return view;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            _snackbar?.Dismiss();
        }

        public override async void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);

            if (hidden)
            {
                _snackbar?.Dismiss();
                return;
            }

            Activity.SetTitle(Resource.String.menu_messages);
            Activity.InvalidateOptionsMenu();

            // A tab shown again with no messages, never loaded or after a failed load, loads the
            // first page.
            if (_workerFragment.Messages == null)
            {
                await _workerFragment.GetMessagesAsync(true);
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Resource.Id.deleteMessagesAction)
            {
                return base.OnOptionsItemSelected(item);
            }

            // Positions are resolved to message objects before the selection is cleared and the
            // list is changed.
            var messages = _selectedPositions.Select(p => _workerFragment.Messages[p]).ToList();
            _adapter.ClearSelection();
            DeleteMessages(messages, false);
            return true;
        }

        public override async void OnStart()
        {
            base.OnStart();

            // Later starts keep the list; a guest who declined to sign in is asked again when the tab is shown again.
            if (IsFirstRun && !IsHidden)
            {
                // A hidden tab does not load here; OnHiddenChanged loads it when it is first
                // shown.
                await _workerFragment.GetMessagesAsync(true);
            }
        }

        private async void DeleteMessages(IList<Message> messages, bool undo)
        {
            // Any earlier undo snackbar is dismissed before the new change.
            _snackbar?.Dismiss();

            await _workerFragment.DeleteMessagesAsync(messages, undo);
        }

        private void OnNotificationClicked(object sender, NotificationAdapter.NotificationClickedEventArgs e)
        {
            // The row is marked read locally so it updates at once; the detail activity marks it
            // on the server.
            e.Notification.Read = true;
            _adapter.NotifyDataSetChanged();

            // Only MessageId is passed, so the detail activity takes the message path, not the
            // bulk email path.
            StartActivity(new Intent(Context, typeof(NotificationDetailActivity)).PutExtra(IntentConstants.MessageId, e.Notification.Id));
        }

        private void OnMessagesDeleted(IList<Message> messages, bool undo)
        {
            ShowMessages();

            // The undo snackbar follows a delete only, not an undo. Its action calls
            // DeleteMessages with undo true on the same messages.
            if (!undo && View != null)
            {
                _snackbar = Snackbar.Make(View, Resources.GetQuantityString(Resource.Plurals.messages_deleted, messages.Count, messages.Count), Snackbar.LengthLong)
                    .SetAction(Resource.String.global_undo, view => DeleteMessages(messages, true));
                _snackbar.Show();
            }
        }

        private async void OnRecyclerViewScrolled(int dy)
        {
            var layoutManager = (LinearLayoutManager)_recyclerView.GetLayoutManager();

            // Loads the next page only while scrolling down, when more pages exist and the last
            // row is visible. For example, with 10 rows loaded, last visible position 9 equals
            // ItemCount − 1. The worker's guard drops repeat calls while a page is loading.
            if (dy > 0 && _workerFragment.HasMoreMessages && layoutManager.FindLastVisibleItemPosition() == layoutManager.ItemCount - 1)
            {
                await _workerFragment.GetMessagesAsync(false);
            }
        }

        private void OnSelectedPositionChanged(object sender, Macaron.Widgets.SelectableAdapter.SelectedPositionChangedEventArgs e)
        {
            _selectedPositions = e.SelectedPositions;
            Activity.InvalidateOptionsMenu();
        }

        private void OnTaskCompleted()
        {
            // The worker can report after this fragment is detached or its view destroyed.
            if (!IsAdded || View == null)
            {
                return;
            }

            _progressBar.Visibility = ViewStates.Gone;
            _swipeRefreshLayout.Refreshing = false;
        }

        private void OnTaskError(int messageId, Action retry)
        {
            // A hidden tab shows no errors.
            if (!IsAdded || IsHidden || View == null)
            {
                return;
            }

            // For retriable failures, being offline overrides the message with the no-network
            // text.
            if (retry != null && !((BaseActivity)Activity).IsConnected)
            {
                messageId = Resource.String.errorDialog_messageNoNetwork;
            }

            _snackbar = Snackbar.Make(View, messageId, Snackbar.LengthLong);
            if (retry != null)
            {
                _snackbar.SetAction(Resource.String.action_retry, view => retry())
                    .SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorPrimaryDark));
            }

            _snackbar.Show();
        }

        private void OnMessagesTaskStarting(bool reload)
        {
            // The central progress bar shows only for a reload into an empty list without the pull
            // indicator; otherwise existing rows or the refresh spinner show progress.
            if (View != null && reload && !_swipeRefreshLayout.Refreshing && (_workerFragment.Messages?.Count ?? 0) == 0)
            {
                _noDataTextView.Visibility = ViewStates.Gone;
                _progressBar.Visibility = ViewStates.Visible;
            }
        }

        private void OnMessagesTaskResult(bool reload)
        {
            if (reload)
            {
                // A reload replaces the list, so the old selected positions would point at other
                // messages.
                _adapter.ClearSelection();
            }

            ShowMessages();
        }

        private void ShowMessages()
        {
            if (View == null)
            {
                return;
            }

            _adapter.SetNotifications(_workerFragment.Messages, _workerFragment.HasMoreMessages);
            // Both callers run after Messages has been set by a load or used by a delete.
            _noDataTextView.Visibility = _workerFragment.Messages.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        private class WorkerFragment : BaseFragment
        {
            private CancellationTokenSource _messagesTaskCancellation;
            /// <summary>
            /// Messages removed by the last delete, with their former indexes, for undo.
            /// </summary>
            private List<(int Index, Message Message)> _removed;

            public bool HasMoreMessages { get; private set; }

            public List<Message> Messages { get; private set; }

            public IMessageService MessageService { get; set; }

            private NotificationsFragment ParentFragment => base.ParentFragment as NotificationsFragment;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                RetainInstance = true;
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                _messagesTaskCancellation?.Cancel();
            }

            // Deletes the messages from the list, or with undo puts them back where they were.
            public async Task DeleteMessagesAsync(IList<Message> messages, bool undo)
            {
                try
                {
                    foreach (var message in messages)
                    {
                        // Each message is marked separately and in order. The local list changes
                        // only after every call has succeeded.
                        await Task.Run(() => undo
                            ? MessageService.UndoMarkAsDeleted(message.Id, CancellationToken.None)
                            : MessageService.MarkAsDeleted(message.Id, CancellationToken.None));
                    }
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await DeleteMessagesAsync(messages, undo));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnTaskError(Resource.String.errorDialog_messageNoResponse, async () => await DeleteMessagesAsync(messages, undo));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment?.OnTaskError(Resource.String.message_general_error, null);
                    return;
                }

                if (undo)
                {
                    // Reinserting in ascending index order restores the original order, and
                    // Math.Min caps an index past the end. For example, items removed from indexes
                    // 2 and 5 of 8 leave 6 items. Inserting at 2 gives 7 items, then inserting at
                    // 5 gives the original 8.
                    foreach (var (index, message) in _removed.OrderBy(r => r.Index))
                    {
                        Messages.Insert(Math.Min(index, Messages.Count), message);
                    }
                }
                else
                {
                    // Indexes are recorded before removal, since RemoveAll shifts later items.
                    _removed = messages.Select(m => (Messages.IndexOf(m), m)).ToList();
                    Messages.RemoveAll(messages.Contains);
                }

                ParentFragment?.OnMessagesDeleted(messages, undo);
            }

            // Loads the first page again, or the page after the loaded messages.
            public async Task GetMessagesAsync(bool reload)
            {
                // Only one load runs at a time, so scroll events during a load are dropped.
                if (_messagesTaskCancellation != null)
                {
                    return;
                }

                var cancellation = _messagesTaskCancellation = new CancellationTokenSource();
                // A reload, or a list not yet loaded, asks from the start. Otherwise the last
                // loaded message's id is the starting point for the next page.
                int? startMessageId = reload ? null : Messages?.LastOrDefault()?.Id;

                ParentFragment?.OnMessagesTaskStarting(reload);

                try
                {
                    var (messages, hasNext) = await Task.Run(() => MessageService.GetMessagesAsync(startMessageId, PageSize, cancellation.Token));

                    // A reload or a first load starts a fresh list, and a later page is appended.
                    // A null page adds nothing.
                    if (reload || Messages == null)
                    {
                        Messages = new List<Message>();
                    }

                    Messages.AddRange(messages ?? new List<Message>());
                    HasMoreMessages = hasNext;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    SecurityManager.RequireLogin(async () => await GetMessagesAsync(reload));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment?.OnTaskError(Resource.String.errorDialog_messageNoResponse, async () => await GetMessagesAsync(reload));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment?.OnTaskError(Resource.String.message_messages_loadingerror, null);
                    return;
                }
                finally
                {
                    // Clearing the field unconditionally reopens the guard, whatever the outcome.
                    _messagesTaskCancellation = null;
                    cancellation.Dispose();
                    ParentFragment?.OnTaskCompleted();
                }

                // This runs only on success, because every catch returns.
                ParentFragment?.OnMessagesTaskResult(reload);
            }
        }

        private class ScrollListener : RecyclerView.OnScrollListener
        {
            private readonly Action<int> _handler;

            public ScrollListener(Action<int> handler)
            {
                _handler = handler;
            }

            public override void OnScrolled(RecyclerView recyclerView, int dx, int dy)
            {
                base.OnScrolled(recyclerView, dx, dy);

                // Only the vertical delta is passed on.
                _handler(dy);
            }
        }
    }
}
