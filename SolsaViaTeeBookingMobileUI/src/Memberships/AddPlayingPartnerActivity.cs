/*
 * Lets the user pick a playing partner for a scorecard, either from the eligible friends that the
 * scorecard service returns or by entering a guest, and returns the choice as JSON in the activity
 * result. A retained WorkerFragment runs the load and holds the player list, so the list survives
 * re-creation of the activity. The activity finds or adds the worker by tag in OnCreate. OnStart
 * then loads the list if the worker has none, or shows the held list otherwise. Each change to the
 * search field filters the held list locally. The worker calls back into whichever activity is
 * attached to show progress, errors and the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Snackbar;
using Newtonsoft.Json;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Services;
using SolsaVia.TeeBooking.Mobile.UI.Scorecards;
using SolsaVia.TeeBooking.Mobile.Utils;
using NewPlayerDialogFragment = SolsaVia.TeeBooking.Mobile.UI.Bookings.NewPlayerDialogFragment;

namespace SolsaVia.TeeBooking.Mobile.UI.Memberships
{
    // Picks a playing partner for a scorecard: a friend, a player on the same tee time, or a guest.
    [Activity(Theme = "@style/Theme.TeeBooking", WindowSoftInputMode = SoftInput.AdjustResize)]
    public class AddPlayingPartnerActivity : SecondaryActivity
    {
        private const string NewPlayerDialogTag = "solsavia.newPlayerDialog";
        private const string WorkerTag = "WorkerFragment";

        private Snackbar _errorSnackbar;
        private RecyclerView _playerRecyclerView;
        private ProgressBar _progressBar;
        private EditText _searchField;
        private WorkerFragment _workerFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Reusing the fragment found by tag keeps the retained worker and its Players across
            // configuration changes; always adding a new one would reload.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();
                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            SetContentView(Resource.Layout.activity_add_playing_partner);
            SetTitle(Resource.String.round_setup_addPlayingPartner);
            InitializeToolbar();

            _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            _searchField = FindViewById<EditText>(Resource.Id.searchField);
            // Each text change refilters the already loaded list; no request is made.
            _searchField.TextChanged += (sender, e) => ShowPlayers();

            var adapter = new PlayerSearchAdapter(SecurityManager.User.Identity.Name, false);
            adapter.ItemClicked += OnPlayerClicked;
            _playerRecyclerView = FindViewById<RecyclerView>(Resource.Id.playerRecyclerView);
            _playerRecyclerView.SetLayoutManager(new LinearLayoutManager(this));
            _playerRecyclerView.SetAdapter(adapter);
        }

        protected override async void OnStart()
        {
            base.OnStart();

            // Null Players means no load has succeeded yet; an empty list counts as loaded.
            if (_workerFragment.Players == null)
            {
                await _workerFragment.LoadPlayersAsync();
            }
            else
            {
                ShowPlayers();
            }
        }

        private void ShowPlayers()
        {
            var query = _searchField.Text?.Trim();
            // This is a case-insensitive substring match on Name. For example, "an" matches both
            // "Anna" and "Dan". A player with a null Name gives null, which is not >= 0, so that
            // player drops out. Before any load, Players is null and the adapter receives null.
            var players = string.IsNullOrEmpty(query)
                ? _workerFragment.Players
                : _workerFragment.Players?.Where(p => p.Name?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            ((PlayerSearchAdapter)_playerRecyclerView.GetAdapter()).SetPlayers(players, query);
        }

        private void OnPlayerClicked(object sender, PlayerSearchAdapter.ItemClickedEventArgs e)
        {
            // A guest row opens the new-player dialog, and the result arrives in OnGuestEntered.
            if (e.IsGuest)
            {
                new NewPlayerDialogFragment().SetHandler(OnGuestEntered).Show(SupportFragmentManager, NewPlayerDialogTag);
                return;
            }

            // The clicked id is looked up in the held list, and the whole ScorecardPlayer is
            // returned.
            SetResultAndFinish(_workerFragment.Players.First(p => p.MemberOrNonAffiliateId == e.PlayerId));
        }

        private void OnGuestEntered(Player player)
        {
            // When Name is null, the name is built from the first and last names through the
            // format string and trimmed, so an empty part leaves no outer space.
            SetResultAndFinish(new ScorecardPlayer
            {
                Name = player.Name ?? GetString(Resource.String.text_player_name, player.FirstName, player.LastName).Trim(),
                Gender = player.Gender,
                HandicapIndex = player.HandicapIndex,
                IsGuest = true,
            });
        }

        private void SetResultAndFinish(ScorecardPlayer player)
        {
            // The caller reads the chosen player back from the Player extra as JSON.
            SetResult(Result.Ok, new Intent().PutExtra(IntentConstants.Player, JsonConvert.SerializeObject(player)));
            Finish();
        }

        private void SetProgressVisible(bool visible)
        {
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        private void OnLoadPlayersTaskError(Exception ex)
        {
            // For an unreachable service the message depends on connectivity; any other failure
            // gets the generic message.
            var messageId = ex is ServiceUnreachableException
                ? IsConnected ? Resource.String.error_serverTemporarilyUnavailable : Resource.String.error_noInternetConnection
                : Resource.String.error_generic;

            _errorSnackbar = Snackbar.Make(_playerRecyclerView, messageId, Snackbar.LengthIndefinite)
                .SetAction(Resource.String.text_retry, view => _ = _workerFragment.LoadPlayersAsync());
            _errorSnackbar.Show();
        }

        public class WorkerFragment : BaseFragment
        {
            private CancellationTokenSource _loadPlayersTaskCancellation;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Keeps this fragment and its Players across activity re-creation.
                RetainInstance = true;
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                // Cancelling ends a running load through the OperationCanceledException branch,
                // which touches no UI.
                _loadPlayersTaskCancellation?.Cancel();
            }

            public async Task LoadPlayersAsync()
            {
                // The scorecard id comes from the JSON extra of the launching intent on every
                // call, including retries.
                var scorecard = JsonConvert.DeserializeObject<Scorecard>(Activity.Intent.GetStringExtra(IntentConstants.Scorecard));
                // The local copy lets the finally block clear the field only if it still holds
                // this load's source, so a newer load keeps its own.
                var loadPlayersTaskCancellation = _loadPlayersTaskCancellation = new CancellationTokenSource();

                Activity.SetProgressVisible(true);

                try
                {
                    // Task.Run keeps the service call off the UI thread.
                    Players = await Task.Run(() => ScorecardService.GetEligibleFriendsAsync(scorecard.Id, loadPlayersTaskCancellation.Token));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // After the user signs in, the load runs again.
                    SecurityManager.RequireLogin(async () => await LoadPlayersAsync());
                    return;
                }
                catch (Exception ex)
                {
                    // Activity is null while the fragment has no activity attached, and callbacks
                    // are skipped then.
                    Activity?.OnLoadPlayersTaskError(ex);
                    return;
                }
                finally
                {
                    if (loadPlayersTaskCancellation == _loadPlayersTaskCancellation)
                    {
                        _loadPlayersTaskCancellation = null;
                    }

                    loadPlayersTaskCancellation.Dispose();
                    Activity?.SetProgressVisible(false);
                }

                // This is reached only on success, because every catch returns.
                Activity?.ShowPlayers();
            }

            /// <summary>
            /// Hides the base Activity with a typed view that is null when no
            /// AddPlayingPartnerActivity is attached.
            /// </summary>
            private new AddPlayingPartnerActivity Activity => base.Activity as AddPlayingPartnerActivity;

            public IList<ScorecardPlayer> Players { get; private set; }

            public IScorecardService ScorecardService { get; set; }
        }
    }
}
