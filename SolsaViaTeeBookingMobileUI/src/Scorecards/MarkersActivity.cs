/*
 * Shows a list of course markers for the user to pick, filtered by a radio group to nine-hole or
 * other markers, and returns the chosen marker to the caller as JSON in the activity result.
 * Loading lives in a retained WorkerFragment that is found or added by tag, so the fetched
 * response and filtered list survive configuration changes while the activity is rebuilt. The
 * fragment calls back on the UI thread into whichever MarkersActivity currently hosts it: a
 * starting callback shows the progress bar, a completed callback hides it, then a result callback
 * binds FilteredMarkers to the adapter. OnStart fetches only when no filtered list exists yet, and
 * OnCreate rebinds an existing list straight away.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Services;
using Google.Android.Material.Snackbar;
using Macaron.Widgets;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    [Activity(Theme = "@style/Theme.TeeBooking",
        WindowSoftInputMode = SoftInput.AdjustResize)]
    public class MarkersActivity : SecondaryActivity
    {
        /// <summary>
        /// Bundle key for the progress bar's saved visibility, so a rotation mid-load keeps the
        /// spinner showing and the hole filter hidden.
        /// </summary>
        private const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
        /// <summary>
        /// Used both to add the worker fragment and to find the retained instance again after the
        /// activity is recreated.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A retained fragment is still attached after a configuration change, so it is looked
            // up first; only a first launch creates and adds one, which keeps a single worker and
            // its data for this screen.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                SupportFragmentManager
                    .BeginTransaction()
                    .Add(_workerFragment, WorkerTag)
                    .Commit();
            }

            SetContentView(Resource.Layout.MarkersLayout);

            Title = "Choose a marker";

            InitializeToolbar();

            _mainLayout = FindViewById<ViewGroup>(Resource.Id.mainLayout);
            _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            _holesRadioGroup = FindViewById<RadioGroup>(Resource.Id.holesRadioGroup);
            // Changing the hole filter re-filters the response already fetched rather than calling
            // the service again.
            _holesRadioGroup.CheckedChange += OnHolesCheckedChange;
            _contentGroup = FindViewById<AndroidX.ConstraintLayout.Widget.Group>(Resource.Id.contentGroup);

            _clubRecyclerView = FindViewById<RecyclerView>(Resource.Id.clubRecyclerView);
            _clubRecyclerView.SetLayoutManager(new LinearLayoutManager(this));
            _clubRecyclerView.AddItemDecoration(new SkippingLastDividerItemDecoration(this, Orientation.Vertical));
            // Scrolling is watched so that a drag can dismiss the soft keyboard; see
            // OnRecyclerViewScrolled.
            _clubRecyclerView.AddOnScrollListener(new RecyclerViewOnScrollListener(OnRecyclerViewScrolled));

            if (savedInstanceState != null)
            {
                // The current visibility is the fallback when the key is missing; the saved int is
                // cast back to ViewStates and only Visible counts as showing.
                var visibility = (ViewStates)savedInstanceState.GetInt(
                    ProgressBarVisibilityKey, (int)_progressBar.Visibility);

                SetProgressBarVisibilityInternal(visibility == ViewStates.Visible);
            }

            // After recreation the worker may already hold a list, and binding it here restores
            // the rows without waiting for another load.
            if (_workerFragment.FilteredMarkers != null)
            {
                OnLoadMarkersTaskResult();
            }
        }

        private void OnHolesCheckedChange(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            // True only for the nine-hole button; any other checked id filters to markers that are
            // not nine-hole.
            _nineHoleFilter = e.CheckedId == Resource.Id.holes9RadioButton;

            _workerFragment.LoadFilteredMarkers(_nineHoleFilter.GetValueOrDefault());
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
        }

        protected override async void OnStart()
        {
            base.OnStart();

            // A null list means nothing has been loaded yet; once a list exists, returning to the
            // screen or rotating does not fetch again.
            if (_workerFragment.FilteredMarkers == null)
            {
                await _workerFragment.LoadMarkersAsync();
            }
        }

        /// <summary>
        /// Overridden with an empty body, so the base class's own handling of the home indicator
        /// does not run for this screen.
        /// </summary>
        protected override void SetHomeAsCloseIndicator()
        {
        }

        private void SetProgressBarVisibilityInternal(bool visible)
        {
            // The hole filter is hidden while loading and shown otherwise, so it cannot be changed
            // mid-load; Gone is used so the hidden view takes no layout space.
            _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
            _holesRadioGroup.Visibility = _progressBar.Visibility == ViewStates.Visible ? ViewStates.Gone : ViewStates.Visible;
        }

        #region Adapter

        /// <summary>
        /// Reuses the adapter already set on the list, so MarkerSelected is subscribed once however
        /// many times results arrive.
        /// </summary>
        private MarkersAdapter CreateAdapterIfNeeded()
        {
            if (_clubRecyclerView.GetAdapter() is MarkersAdapter adapter)
            {
                return adapter;
            }

            adapter = new MarkersAdapter();
            adapter.MarkerSelected += OnMarkerSelected;
            _clubRecyclerView.SetAdapter(adapter);

            return adapter;
        }

        private void OnMarkerSelected(object sender, MarkersAdapter.MarkerSelectedEventArgs e)
        {
            // The marker travels as JSON in an extra, so the receiving activity must deserialize
            // it into the same record type.
            var intent = new Intent("solsavia.navigateToCreateScorecard")
                .PutExtra("solsavia.marker", JsonConvert.SerializeObject(e.Marker));

            // Setting the result before Finish is what delivers the choice to the activity that
            // started this one.
            SetResult(Result.Ok, intent);

            Finish();
        }

        #endregion

        #region RecyclerView

        private void OnRecyclerViewScrolled(RecyclerView recyclerView, int dx, int dy)
        {
            // The keyboard is hidden only for a user drag with vertical movement while a text
            // field has focus; scrolls that happen while the list is settling or is moved by code
            // are ignored.
            if (dy != 0 && CurrentFocus is EditText && recyclerView.ScrollState == RecyclerView.ScrollStateDragging)
            {
                using (var inputManager = Android.Views.InputMethods.InputMethodManager.FromContext(this))
                {
                    inputManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
                }

                CurrentFocus.ClearFocus();
            }
        }

        #endregion

        #region Event Handlers

        private void OnLoadMarkersTaskResult()
        {
            // Called on the UI thread by the worker after a fetch or a filter, and from OnCreate;
            // a null list binds as zero rows.
            CreateAdapterIfNeeded().SetResults(_workerFragment.FilteredMarkers);
        }

        private void OnGetPlayerProfileTaskCompleted()
        {
        }

        private void OnGetPlayerProfileTaskError(Exception ex)
        {
        }

        private void OnGetPlayerProfileTaskStarting()
        {
        }

        #region LoadMarkersTask

        /// <summary>
        /// Hides the progress bar and shows the hole filter again; after a service call the worker
        /// posts this whether the call succeeded or failed, and before any result callback.
        /// </summary>
        private void OnLoadMarkersTaskCompleted()
        {
            SetProgressBarVisibilityInternal(false);
        }

        private void OnLoadMarkersTaskError(string message)
        {
            // A message from the response stays on screen until dismissed, because an indefinite
            // snackbar never times out.
            _errorSnackbar = Snackbar.Make(_mainLayout, message, Snackbar.LengthIndefinite);
            _errorSnackbar.Show();
        }

        private void OnLoadMarkersTaskError(Exception ex)
        {
            // An unreachable service whose inner exception type name is the Java socket exception
            // maps to 0 and shows nothing; other unreachable cases pick server-unavailable when
            // IsConnected is true and no-internet otherwise; any other exception gets the generic
            // load error. Example: unreachable with no inner exception while offline gives
            // error_noInternetConnection.
            var errorResourceId = ex is ServiceUnreachableException serviceEx
                ? ex.InnerException?.GetType()?.FullName == "Java.Net.SocketException"
                    ? 0
                    : IsConnected
                        ? Resource.String.error_serverTemporarilyUnavailable
                        : Resource.String.error_noInternetConnection
                : Resource.String.error_cannotLoadForeceddMovement;

            // Zero marks the silent socket case above, so no snackbar is made.
            if (errorResourceId == 0)
            {
                return;
            }

            _errorSnackbar = Snackbar.Make(_mainLayout, errorResourceId, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        private void OnLoadMarkersTaskStarting()
        {
            SetProgressBarVisibilityInternal(true);
        }

        #endregion

        #endregion

        #region Classes

        #region RecyclerViewOnScrollListener

        /// <summary>
        /// Adapts the scroll-listener base class to a delegate so the activity can handle scrolls
        /// with a plain method; a null handler makes scrolls do nothing.
        /// </summary>
        private class RecyclerViewOnScrollListener : RecyclerView.OnScrollListener
        {
            private readonly Action<RecyclerView, int, int> _handler;

            public RecyclerViewOnScrollListener(Action<RecyclerView, int, int> handler)
            {
                _handler = handler;
            }

            public override void OnScrolled(RecyclerView recyclerView, int dx, int dy)
            {
                base.OnScrolled(recyclerView, dx, dy);

                _handler?.Invoke(recyclerView, dx, dy);
            }
        }

        #endregion

        #region WorkerFragment

        /// <summary>
        /// Holds fetch state outside the activity: the service response, the filtered list and the
        /// cancellation source of the current load. ScorecardService is read inside the background
        /// call, so a null service there ends in the generic error path.
        /// </summary>
        public class WorkerFragment : BaseFragment
        {
            #region Fields

            private Task<GetMarkersResponse> _loadMarkersTask;
            private CancellationTokenSource _loadMarkersTaskCancellation;

            #endregion

            #region Lifecycle Events

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                // Retained instances are not destroyed on configuration changes, which lets the
                // loaded data and a running load outlive the activity.
                RetainInstance = true;
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                // Stops any load still running when the fragment itself is destroyed.
                _loadMarkersTaskCancellation?.Cancel();
            }

            #endregion

            #region Public API

            /// <summary>
            /// Fetches all markers, stores the response and sets FilteredMarkers to the full list,
            /// reporting progress, errors and the result to the hosting activity on the UI thread.
            /// </summary>
            public async Task LoadMarkersAsync()
            {
                // Starting a new load cancels the previous one, which then leaves through its
                // cancellation path.
                _loadMarkersTaskCancellation?.Cancel();

                // The local copy pins this call's source, so later steps use its own token even if
                // another call replaces the field.
                var loadMarkersTaskCancellation = _loadMarkersTaskCancellation = new CancellationTokenSource();

                Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskStarting());

                try
                {
                    // A 300 ms wait before the service call; cancelling during it returns early
                    // with no service call and no completed or result callback.
                    await Task.Delay(300, loadMarkersTaskCancellation.Token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                try
                {
                    // With no MarkersActivity attached nothing is fetched; the finally block still
                    // clears the source, and the callbacks do nothing because Activity is null.
                    if (Activity != null)
                    {
                        // The service call runs on a thread-pool thread with this load's token,
                        // keeping the UI thread free and letting cancellation stop it.
                        _loadMarkersTask = Task.Run(
                            () => ScorecardService.GetMarkers(loadMarkersTaskCancellation.Token));

                        MarkersResponse = await _loadMarkersTask;
                        // The full list is shown first, whatever the radio group says; filtering
                        // happens only when the hole choice changes.
                        FilteredMarkers = MarkersResponse.Markers;

                        // A response can carry an error message alongside data; the message is
                        // shown, and the result callback still binds whatever markers came back.
                        if (!string.IsNullOrEmpty(MarkersResponse?.ErrorMessage))
                        {
                            Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskError(MarkersResponse?.ErrorMessage));
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // On an authorization failure this load ends here, and a callback that runs
                    // LoadMarkersAsync again is handed to RequireLogin.
                    SecurityManager.RequireLogin(async () => await LoadMarkersAsync());
                    return;
                }
                catch (Exception ex)
                {
                    Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskError(ex));
                    return;
                }
                finally
                {
                    // The field is cleared only if no newer load has replaced it, otherwise the
                    // newer load could no longer be cancelled.
                    if (loadMarkersTaskCancellation == _loadMarkersTaskCancellation)
                    {
                        _loadMarkersTaskCancellation = null;
                    }

                    loadMarkersTaskCancellation.Dispose();

                    // Runs on success and after each catch block, so the progress bar is hidden
                    // either way and before the result callback below.
                    Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskCompleted());
                }

                // Reached only when no catch block returned, so a failed load never rebinds the
                // list.
                Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskResult());
            }

            /// <summary>
            /// Synchronous filter over the response already fetched: true keeps nine-hole markers,
            /// false keeps the rest. If nothing has been fetched, FilteredMarkers becomes null and
            /// the list shows no rows. Example: 5 markers of which 2 are nine-hole give 2 rows for
            /// true and 3 for false.
            /// </summary>
            public void LoadFilteredMarkers(bool isNIneHole)
            {
                Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskStarting());

                try
                {
                    FilteredMarkers = !isNIneHole
                        ? MarkersResponse?.Markers?.Where(x => !x.IsNineHole).ToList()
                        : MarkersResponse?.Markers?.Where(x => x.IsNineHole).ToList();
                }
                finally
                {
                    Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskCompleted());
                }

                Activity?.RunOnUiThread(() => Activity?.OnLoadMarkersTaskResult());
            }

            public void CancelFindTask()
            {
                _loadMarkersTaskCancellation?.Cancel();
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// Hides the base property with a typed one that is null when the fragment is detached
            /// or hosted by another activity, which is why each callback above uses ?.
            /// </summary>
            private new MarkersActivity Activity => base.Activity as MarkersActivity;

            public string ErrorMessage { get; private set; }

            public GetMarkersResponse MarkersResponse { get; private set; }

            public IList<GetMarkersResponse.MarkerRec> FilteredMarkers { get; private set; }

            /// <summary>
            /// False both when no load has started and when the last one has finished.
            /// </summary>
            public bool IsRunningFindTask => _loadMarkersTask?.IsCompleted == false;

            public PlayerProfile Profile { get; private set; }

            #endregion

            #region Public Mutable Properties

            public IScorecardService ScorecardService { get; set; }

            #endregion
        }

        #endregion

        #endregion

        #region Fields

        private bool? _nineHoleFilter;
        private Snackbar _errorSnackbar;

        private ViewGroup _mainLayout;
        private ProgressBar _progressBar;
        private RecyclerView _clubRecyclerView;
        private WorkerFragment _workerFragment;
        private RadioGroup _holesRadioGroup;
        private AndroidX.ConstraintLayout.Widget.Group _contentGroup;

        #endregion
    }
}
