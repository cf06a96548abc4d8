/*
 * Lets the user choose who fills an empty place of a booking or an auto booking, and returns that
 * player as JSON in the activity result. A worker fragment, kept across recreation, holds the
 * Booking or AutoBooking from the Intent. It runs one search at a time, cancelling the previous
 * one on each new query. The activity only draws the worker's Players and Query and handles the
 * worker's start, result, completion and error callbacks. With no query the list shows the
 * signed-in user, a new-player row and the bookable friends; with a query it shows only the
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Snackbar;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.Utils;
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.TeeBooking.Mobile.UI.Bookings
{
    // Picks the player for an empty place of a booking or an auto booking: the bookable friends, a member found by name or a new guest player.
    [Activity(Theme = "@style/Theme.TeeBooking", WindowSoftInputMode = SoftInput.AdjustResize)]
    public class MemberAddBookingEntryActivity : SecondaryActivity
    {
        /// <summary>
        /// At most this many matches are requested per search.
        /// </summary>
        private const int ResultCount = 20;
        private const string NewPlayerDialogTag = "solsavia.newPlayerDialog";
        private const string WorkerTag = nameof(WorkerFragment);

        /// <summary>
        /// Fed with Players and Query together, so row sections match what the click handler
        /// expects.
        /// </summary>
        private PlayerSearchAdapter _adapter;
        private Snackbar _errorSnackbar;
        private ViewGroup _mainLayout;
        private ProgressBar _progressBar;
        private EditText _searchEditText;
        private WorkerFragment _workerFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // An existing worker is reused, so Players and a running search are not lost when the
            // activity is recreated.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            SetContentView(Resource.Layout.activity_add_booking_entry);
            SetTitle(Resource.String.booking_addPlayer);
            InitializeToolbar();

            _mainLayout = FindViewById<ViewGroup>(Resource.Id.addBookingEntry_mainLayout);
            _progressBar = FindViewById<ProgressBar>(Resource.Id.addBookingEntry_progressBar);

            // A missing Booking extra parses as an empty booking, so an auto-booking call still
            // gets an adapter; a null IsAffiliatedMembersOnly counts as false.
            var booking = JsonConvert.DeserializeObject<Booking>(Intent.GetStringExtra(IntentConstants.Booking) ?? "{}");
            _adapter = new PlayerSearchAdapter(SecurityManager.User.Profile.Name, booking.IsAffiliatedMembersOnly == true);
            _adapter.ItemClicked += OnPlayerSearchAdapterItemClicked;

            var recyclerView = FindViewById<RecyclerView>(Resource.Id.addBookingEntry_playerRecycler);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(_adapter);

            _searchEditText = FindViewById<EditText>(Resource.Id.addBookingEntry_searchText);
            // Every edit searches again with the trimmed text; FindPlayersAsync cancels the search
            // before it.
            _searchEditText.AfterTextChanged += async (sender, e) => await _workerFragment.FindPlayersAsync(_searchEditText.Text?.Trim());
        }

        protected override async void OnStart()
        {
            base.OnStart();

            // Players is null only before the first successful search; afterwards the held list is
            // drawn without a new request.
            if (_workerFragment.Players == null)
            {
                await _workerFragment.FindPlayersAsync(null);
            }
            else
            {
                OnFindPlayersTaskResult();
            }
        }

        private void OnPlayerSearchAdapterItemClicked(object sender, PlayerSearchAdapter.ItemClickedEventArgs e)
        {
            // With a query every row is a match. Without one, section 2 holds the friends, section
            // 1 opens the new-player dialog, and any other section stands for the signed-in user.
            if (!string.IsNullOrEmpty(_workerFragment.Query) || e.Section == 2)
            {
                SetResultAndFinish(_workerFragment.Players[e.PositionInSection]);
            }
            else if (e.Section == 1)
            {
                new NewPlayerDialogFragment().SetHandler(SetResultAndFinish).Show(SupportFragmentManager, NewPlayerDialogTag);
            }
            else
            {
                // The user's own entry is built from the profile; the "passportId" claim must
                // exist and hold an integer for Convert.ToInt32.
                SetResultAndFinish(new Player
                {
                    Gender = SecurityManager.User.Profile.Gender,
                    Id = Convert.ToInt32(SecurityManager.User.FindFirst("passportId").Value),
                    IsBookable = true,
                    Name = SecurityManager.User.Profile.Name
                });
            }
        }

        private void SetResultAndFinish(Player player)
        {
            // The caller reads the chosen player as JSON under IntentConstants.Player.
            SetResult(Result.Ok, new Intent().PutExtra(IntentConstants.Player, JsonConvert.SerializeObject(player)));
            Finish();
        }

        private void OnFindPlayersTaskCompleted()
        {
            _progressBar.Visibility = ViewStates.Gone;
        }

        private void OnFindPlayersTaskError(Action callback)
        {
            // The message depends on whether the device is connected: no response from the
            // service, or no network at all.
            var messageId = IsConnected ? Resource.String.errorDialog_messageNoResponse : Resource.String.errorDialog_messageNoNetwork;

            // The retry action re-runs the same query through the callback the worker passed in.
            _errorSnackbar = Snackbar
                .Make(_mainLayout, messageId, Snackbar.LengthLong)
                .SetAction(Resource.String.errorDialog_retry, view => callback())
                .SetActionTextColor(ContextCompat.GetColor(this, Resource.Color.accent));
            _errorSnackbar.Show();
        }

        private void OnFindPlayersTaskError(Exception ex)
        {
            // Other failures get a short snackbar with no retry.
            _errorSnackbar = Snackbar.Make(_mainLayout, Resource.String.addBookingEntry_searchError, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        private void OnFindPlayersTaskResult()
        {
            _adapter.SetPlayers(_workerFragment.Players, _workerFragment.Query);
        }

        private void OnFindPlayersTaskStarting()
        {
            // A new search clears the previous error before the progress bar shows.
            _errorSnackbar?.Dismiss();
            _progressBar.Visibility = ViewStates.Visible;
        }

        private class WorkerFragment : BaseFragment
        {
            /// <summary>
            /// Source of the search now running; it is null when none runs, and each new search
            /// replaces it.
            /// </summary>
            private CancellationTokenSource _findPlayersTaskCancellation;

            public AutoBooking AutoBooking { get; private set; }

            public Booking Booking { get; private set; }

            public IList<Player> Players { get; private set; }

            public string Query { get; private set; }

            public ITeeBookingService TeeBookingService { get; set; }

            private new MemberAddBookingEntryActivity Activity => base.Activity as MemberAddBookingEntryActivity;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // The worker object survives the activity's recreation, keeping Players, Query and
                // any running search.
                RetainInstance = true;

                // A missing extra parses as null, so exactly one of Booking and AutoBooking is
                // expected to be set.
                Booking = JsonConvert.DeserializeObject<Booking>(Activity.Intent.GetStringExtra(IntentConstants.Booking) ?? "null");
                AutoBooking = JsonConvert.DeserializeObject<AutoBooking>(Activity.Intent.GetStringExtra(IntentConstants.AutoBooking) ?? "null");
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                // A search still running when the worker is destroyed is cancelled.
                _findPlayersTaskCancellation?.Cancel();
            }

            // The bookable friends for an empty query, else the players whose names hold it.
            public async Task FindPlayersAsync(string query)
            {
                _findPlayersTaskCancellation?.Cancel();
                // The local copy lets the finally block tell whether a newer search has since
                // replaced this one.
                var findPlayersTaskCancellation = _findPlayersTaskCancellation = new CancellationTokenSource();
                // Activity may be null while the retained worker is between activities, so every
                // callback uses ?.
                Activity?.OnFindPlayersTaskStarting();

                IList<Player> players;
                try
                {
                    // Four calls: an AutoBooking picks the auto-booking overloads, with Id 0 when
                    // it has none, and otherwise the timeslot ones; an empty query asks for
                    // friends, any other query for matches.
                    players = await Task.Run(() => AutoBooking != null
                        ? string.IsNullOrEmpty(query)
                            ? TeeBookingService.GetEligibleFriendsAsync(AutoBooking.Id ?? 0, AutoBooking.Club.Id, AutoBooking.StartDate, findPlayersTaskCancellation.Token)
                            : TeeBookingService.FindPlayersAsync(query, AutoBooking.Id, AutoBooking.Club.Id, AutoBooking.StartDate, ResultCount, findPlayersTaskCancellation.Token)
                        : string.IsNullOrEmpty(query)
                            ? TeeBookingService.GetEligibleFriendsAsync(Booking.TimeslotId, findPlayersTaskCancellation.Token)
                            : TeeBookingService.FindPlayersAsync(query, Booking.TimeslotId, ResultCount, findPlayersTaskCancellation.Token));
                    // A search cancelled after the service has answered is dropped as well.
                    findPlayersTaskCancellation.Token.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    // A cancelled search leaves Players and Query as they were.
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // After login, the same query is searched again.
                    SecurityManager.RequireLogin(async () => await FindPlayersAsync(query));
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    Activity?.OnFindPlayersTaskError(async () => await FindPlayersAsync(query));
                    return;
                }
                catch (Exception ex)
                {
                    Activity?.OnFindPlayersTaskError(ex);
                    return;
                }
                finally
                {
                    // Only the latest search clears the field and hides the progress bar. If "ab"
                    // is replaced by "abc", the "ab" search sees a different source and only
                    // disposes its own.
                    if (findPlayersTaskCancellation == _findPlayersTaskCancellation)
                    {
                        _findPlayersTaskCancellation = null;
                        Activity?.OnFindPlayersTaskCompleted();
                    }
                    // Each search disposes the source it created, whether or not it was replaced.
                    findPlayersTaskCancellation.Dispose();
                }

                // A null answer becomes an empty list. Query is stored with the players so clicks
                // read a matching pair.
                Players = players ?? new List<Player>();
                Query = query;
                Activity?.OnFindPlayersTaskResult();
            }
        }
    }
}
