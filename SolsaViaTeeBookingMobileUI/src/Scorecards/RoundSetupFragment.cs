/*
 * Sets up a golf round on an existing scorecard before scores are entered: the user sees course
 * and tee details, chooses a starting hole, turns the side match on or off, adds or swipes away
 * playing partners and then saves. The outer fragment only handles views, and a retained headless
 * WorkerFragment holds the scorecard and runs the load, save and player-lookup service calls. The
 * worker reports back through the outer fragment's Starting, Completed, Result and Error
 * callbacks. OnStart either loads the scorecard or replays the result it already holds. A
 * successful save, or opening a started round outside edit mode, serializes the scorecard into
 * ScoreEntryViewPagerActivity and finishes this activity. A swiped removal stays pending in
 * LastRemovedPlayerEntry and _removedEntryIndex until it is undone or committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using AndroidX.Transitions;
using AndroidX.Core.Content;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Services;
using Google.Android.Material.Snackbar;
using SolsaVia.TeeBooking.Mobile.UI.Bookings;
using SolsaVia.TeeBooking.Mobile.UI.Memberships;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
	public class RoundSetupFragment : BaseFragment
	{
		#region Constants
		/// <summary>
		/// Request code for the add-player screen; OnActivityResult reacts only when it comes back
		/// with this code and Result.Ok.
		/// </summary>
		private const int AddPlayingPartnerRequest = 1;
		private const int ScoreEntryRequest = 2;
		/// <summary>
		/// Milliseconds the undo snackbar stays on screen after a player is swiped away.
		/// </summary>
		private const int UndoDuration = 7000;

		/// <summary>
		/// Bundle key holding the booking progress group's visibility; written in
		/// OnSaveInstanceState and read back in OnCreateView.
		/// </summary>
		private const string BookingProgressBarVisibilityKey = "solsavia.bookingProgressBarVisibility";
		private const string CancellationAlertDialogTag = "solsavia.cancellationAlertDialog";
		/// <summary>
		/// Bundle key read in OnCreateView to restore the club progress bar's visibility.
		/// </summary>
		private const string ClubProgressBarVisibilityKey = "solsavia.clubProgressBarVisibility";
		private const string SwipeRefreshingKey = "solsavia.swipeRefreshing";
		/// <summary>
		/// Tag for finding the retained worker again after the fragment is recreated.
		/// </summary>
		private const string WorkerTag = "WorkerFragment";
		#endregion
		#region Fields
		private TextView _bookingProgressTextView;
		private Button _saveAndRestartButton;
		private TextView _clubNameTextView;
		private ProgressBar _clubProgressBar;
		private Group _contentGroup;
		private Spinner _startingHoleSpinner;
		private TextView _greenFeeValueTextView;
		private Group _progressGroup;
		private RecyclerView _roundSetupRecyclerView;
		private Button _saveButton;
		private Snackbar _undoSnackbar;
		private Snackbar _errorSnackbar;
		private Switch _sideMatchSwitch;
		private SwipeRefreshLayout _swipeRefreshLayout;
		/// <summary>
		/// Owns the scorecard and the in-flight tasks, and outlives view and configuration changes,
		/// so it is found by tag rather than created again.
		/// </summary>
		private WorkerFragment _workerFragment;
		/// <summary>
		/// Restart flag passed to SaveScorecardAsync; each save button sets it, and the no-partners
		/// confirmation handler reuses it.
		/// </summary>
		private bool _restartRound;
		/// <summary>
		/// Player slot last clicked or swiped; it becomes PlayerNum of the entry built in
		/// OnLoadPlayerInfoTaskResult. -1 means none yet.
		/// </summary>
		private int _selectedEntryIndex = -1;
		/// <summary>
		/// Section of the entry removed by the last swipe that can still be undone; -1 means no
		/// removal is pending.
		/// </summary>
		private int _removedEntryIndex = -1;
		#endregion

		#region Methods
		#region Android generated methods
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Because the worker is retained, reuse any existing instance; adding a second one
			// would split the scorecard state across two workers.
			_workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
			if (_workerFragment == null)
			{
				_workerFragment = new WorkerFragment();
				ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
			}
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.fragment_round_setup, container, false);

			_bookingProgressTextView = view.FindViewById<TextView>(Resource.Id.bookingProgressTextView);
			
			_saveAndRestartButton = view.FindViewById<Button>(Resource.Id.saveAndRestartButton);
			_saveAndRestartButton.Click += OnSaveAndRestartButtonClick;
			
			_clubProgressBar = view.FindViewById<ProgressBar>(Resource.Id.clubProgressBar);
			_clubNameTextView = view.FindViewById<TextView>(Resource.Id.clubNameTextView);
			_contentGroup = view.FindViewById<Group>(Resource.Id.contentGroup);
			_startingHoleSpinner = view.FindViewById<Spinner>(Resource.Id.startingHoleSpinner);
			_greenFeeValueTextView = view.FindViewById<TextView>(Resource.Id.greenFeeValueTextView);
			
			_roundSetupRecyclerView = view.FindViewById<RecyclerView>(Resource.Id.roundSetupRecyclerView);
			_roundSetupRecyclerView.AddItemDecoration(new BookingEntryDividerItemDecoration(Context));
			_roundSetupRecyclerView.SetLayoutManager(new LinearLayoutManager(Context));
			
			_sideMatchSwitch = view.FindViewById<Switch>(Resource.Id.sideMatchSwitch);
			_sideMatchSwitch.Text = GetString(Resource.String.round_setup_sideMatch);
			_sideMatchSwitch.Click += OnSideMatchClicked;
			
			_progressGroup = view.FindViewById<Group>(Resource.Id.progressGroup);
			_saveButton = view.FindViewById<Button>(Resource.Id.saveButton);
			_saveButton.Click += OnSaveButtonClick;

			if (savedInstanceState != null)
			{
				// The current visibility is the default, so a bundle without the key leaves the
				// view as inflated.
				var visibility = (ViewStates)savedInstanceState.GetInt(BookingProgressBarVisibilityKey, (int)_progressGroup.Visibility);
				SetBookingProgressBarVisibility(visibility == ViewStates.Visible);

				visibility = (ViewStates)savedInstanceState.GetInt(ClubProgressBarVisibilityKey, (int)_clubProgressBar.Visibility);
				SetClubAddressProgressBarVisibility(visibility == ViewStates.Visible);
			}

			return view;
		}

		private void OnSideMatchClicked(object sender, EventArgs e)
		{
			// Copies the switch state straight onto the scorecard; a sender that is not a Switch
			// counts as off.
			_workerFragment.Scorecard.IsSideMatchOn = (sender as Switch)?.Checked ?? false;
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();

			// The error snackbar is always dismissed, but the undo snackbar only once the fragment
			// is no longer added, so a pending undo outlives a view rebuild.
			_errorSnackbar?.Dismiss();

			if (!IsAdded)
			{
				_undoSnackbar?.Dismiss();
			}
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);

			Activity.SetTitle(Resource.String.round_setup_pageTitle);

			// API 21 and up only
			if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
			{
				// New content slides in from the end edge, and departing content slides out toward
				// the start.
				EnterTransition = new Slide((int)GravityFlags.End);
				ExitTransition = new Slide((int)GravityFlags.Start);
			}
		}

		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (requestCode == AddPlayingPartnerRequest && resultCode == (int)Result.Ok)
			{
				OnAddPlayingPartnerResult(data);
			}
		}
		#endregion
		/// <summary>
		/// Returns the picked player from the add-player screen. After the lookup the worker calls
		/// OnLoadPlayerInfoTaskResult, which adds the entry before the list is refreshed here.
		/// </summary>
		private async void OnAddPlayingPartnerResult(Intent data)
		{
			if (data == null)
			{
				return;
			}

			// The picked player comes back as JSON under the "solsavia.player" extra.
			var playingPartner = JsonConvert.DeserializeObject<ScorecardPlayer>(data.GetStringExtra("solsavia.player"));

			// A player with a positive id, or one flagged as a guest, is looked up; anything else
			// shows an invalid-membership message with the player's name.
			if (playingPartner?.MemberOrNonAffiliateId > 0 || playingPartner?.IsGuest == true)
			{
				var markerId = _workerFragment.Scorecard.Club.Course.Marker.MarkerId;
				// A missing id is sent as 0, as with guests; the marker comes from the scorecard's
				// course.
				await _workerFragment.LoadPlayingPartnerInfo(playingPartner.MemberOrNonAffiliateId ?? default(int), markerId, playingPartner.ScorecardId, playingPartner);
				
				SetAdapterData();
			}
			else
			{
				_errorSnackbar = Snackbar.Make(View, GetString(Resource.String.solsavia_membership_invalid, playingPartner.Name), Snackbar.LengthShort);
				_errorSnackbar.Show();
			}
		}

		private void SetBookingProgressBarVisibility(bool visible)
		{
			// Content and progress are always opposite: one is Gone while the other is Visible.
			_contentGroup.Visibility = visible ? ViewStates.Gone : ViewStates.Visible;
			_progressGroup.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
		}

		private void SetClubAddressProgressBarVisibility(bool visible)
		{
			// Invisible rather than Gone keeps the club line's layout space while the bar is
			// showing.
			_clubNameTextView.Visibility = _startingHoleSpinner.Visibility = visible ? ViewStates.Invisible : ViewStates.Visible;
			_clubProgressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
		}

		private async void OnSaveButtonClick(object sender, EventArgs e)
		{
			_restartRound = false;
			await SaveChanges();
		}

		/// <summary>
		/// With no playing partners, a confirmation dialog asks first, and the save runs only from
		/// OnContinueButtonClicked.
		/// </summary>
		private async Task SaveChanges()
		{
			if (_workerFragment.Scorecard.HasPlayingPartners())
			{
				await _workerFragment.SaveScorecardAsync(_restartRound);
			}
			else
			{
				new AlertDialogFragment()
					.SetTitle(Resource.String.app_name)
					.SetMessage(Resource.String.round_setup_confirmNoPlayingPartnersMessage)
					.SetNegativeButton(Resource.String.solsavia_refute)
					.SetPositiveButton(Resource.String.round_setup_continue)
					.SetHandler(OnContinueButtonClicked)
					.Show(FragmentManager, CancellationAlertDialogTag);
			}
		}

		private async void OnContinueButtonClicked(object sender, DialogClickEventArgs e)
		{
			// Any button other than the positive one, such as the refute button, drops the save.
			if (e.Which != (int)DialogButtonType.Positive)
			{
				return;
			}

			await _workerFragment.SaveScorecardAsync(_restartRound);
		}

		private void StartScoreEntryAndFinish()
		{
			// The whole scorecard goes over as JSON, and finishing the activity keeps Back from
			// returning to setup.
			var scoreEntryIntent = new Intent(Context, typeof(ScoreEntryViewPagerActivity))								
				.PutExtra("solsavia.scorecard", JsonConvert.SerializeObject(_workerFragment.Scorecard));
			StartActivity(scoreEntryIntent);
			Activity.Finish();
		}

		/// <summary>
		/// Unlike the plain save button, this goes straight to the worker without the no-partners
		/// confirmation.
		/// </summary>
		private async void OnSaveAndRestartButtonClick(object sender, EventArgs e)
		{
			_restartRound = true;
			await _workerFragment.SaveScorecardAsync(_restartRound);
		}

		private void SetProgressBarVisibility(bool visible)
		{
			_clubProgressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
			// IsRunning tracks only the load task, so the save button is hidden during a load but
			// not during a save.
			_saveButton.Visibility = _workerFragment.IsRunning ? ViewStates.Invisible : ViewStates.Visible;
			_contentGroup.Visibility = _clubProgressBar.Visibility == ViewStates.Visible ? ViewStates.Gone : ViewStates.Visible;
		}
		#region Handle WorkerFragment callbacks
		private void OnScorecardTaskStarting()
		{
			// Full-screen progress shows only when the list is empty, so a reload over existing
			// rows keeps them visible.
			if ((_roundSetupRecyclerView.GetAdapter()?.ItemCount ?? 0) == 0)
			{
				SetProgressBarVisibility(true);
			}
		}

		private void OnScorecardTaskCompleted()
		{
			HideBookingProgress();
		}

		private void OnScorecardTaskError()
		{
		}

		private void OnScorecardTaskError(Func<Task> callback)
		{
		}

		private void HideBookingProgress()
		{
		}

		/// <summary>
		/// Runs after a load and again from OnStart when the worker already holds a scorecard. A
		/// started round outside edit mode jumps to score entry; otherwise the setup list is shown.
		/// The header and controls are filled in either way.
		/// </summary>
		private void OnScorecardTaskResult()
		{
			if (_workerFragment.Scorecard != null)
			{
				if (!_workerFragment.IsEditMode && _workerFragment.RoundHasStarted)
				{
					StartScoreEntryAndFinish();
				}
				else
				{
					_contentGroup.Visibility = ViewStates.Visible;

					SetAdapterData();
					SetProgressBarVisibility(false);
				}
				
				var scorecard = _workerFragment.Scorecard;
				var courseName = scorecard.Club.Course.CourseName;
				var markerName = scorecard.Club.Course.Marker.MarkerName;
				// NineHole picks "9" or "18" for the club info line.
				var holes = scorecard.NineHole ? "9" : "18";
				_clubNameTextView.Text = GetString(Resource.String.round_setup_clubInfo, courseName, markerName, holes);

				_startingHoleSpinner.Adapter = new StartTeeAdapter(Context, scorecard.StartTees);
				// FindIndex gives -1 when StartTeeId matches no tee, and Math.Max turns that into
				// 0, the first tee.
				_startingHoleSpinner.SetSelection(Math.Max(0, scorecard.StartTees.ToList().FindIndex(t => t.Id == scorecard.StartTeeId)));
				// Removing before adding keeps one subscription even when the result is replayed
				// several times.
				_startingHoleSpinner.ItemSelected -= _startingHoleSpinner_ItemSelected;
				_startingHoleSpinner.ItemSelected += _startingHoleSpinner_ItemSelected;
				_sideMatchSwitch.Checked = scorecard.IsSideMatchOn ?? false;

				// RoundHasStarted means some entry is primary; such rounds get the continue label
				// and a visible save-and-restart button.
				var resourceId = _workerFragment.RoundHasStarted ? Resource.String.round_continue : Resource.String.round_setup_startRound;
				_saveButton.Text = GetString(resourceId);
				_saveAndRestartButton.Visibility = _workerFragment.RoundHasStarted ? ViewStates.Visible : ViewStates.Invisible;
			}
		}

		private void _startingHoleSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			// Position indexes StartTees directly, since the spinner adapter was built from that
			// same list in the same order.
			var startTee = _workerFragment.Scorecard.StartTees[e.Position];
			_workerFragment.Scorecard.StartTeeId = startTee.Id;
		}

		private void OnStartTeeItemSelected(object sender, StartTeeAdapter.StartTeeItemSelectedEventArgs e)
		{
			_workerFragment.Scorecard.StartTeeId = e.StartTee.Id;
		}

		/// <summary>
		/// Spinner adapter over the scorecard's tees; each row reads "Hole " plus the tee number,
		/// and an item's id is its position.
		/// </summary>
		class StartTeeAdapter : BaseAdapter<Scorecard.Tee>
		{
			public class StartTeeItemSelectedEventArgs : EventArgs
			{
				public Scorecard.Tee StartTee { get; set; }
			}

			IList<Scorecard.Tee> _items;
			readonly Context _context;

			public StartTeeAdapter(Context context, IList<Scorecard.Tee> tees)
			{
				this._context = context;
				this._items = tees;
			}

			public override Scorecard.Tee this[int position]
			{
				get { return this._items[position]; }
			}

			public override int Count => this._items.Count;
			
			public override long GetItemId(int position)
			{
				return position;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var view = convertView;
				if (view == null)
				{
					// Reuses convertView when one is given; otherwise it inflates the platform's
					// simple drop-down item.
					view = LayoutInflater.FromContext(this._context).Inflate(Android.Resource.Layout.SimpleSpinnerDropDownItem, null);
				}

				var text = "Hole " + this._items[position].TeeNo;
				view.FindViewById<TextView>(Android.Resource.Id.Text1).Text = text;

				return view;
			}
			// events
			#region Public events
			public EventHandler<StartTeeItemSelectedEventArgs> ItemSelected;
			#endregion
		}
		#endregion
		#region RecyclerView
		/// <summary>
		/// The first call builds the adapter and the swipe helper around the current scorecard
		/// object; later calls only give the adapter the worker's current scorecard.
		/// </summary>
		private void SetAdapterData()
		{
			if (!(_roundSetupRecyclerView.GetAdapter() is RoundSetupAdapter adapter))
			{
				adapter = new RoundSetupAdapter(_workerFragment.Scorecard);
				adapter.ItemClicked += OnAddPlayingPartnerItemClicked;
				_roundSetupRecyclerView.SetAdapter(adapter);

				// No drag directions and both horizontal swipe directions: rows can be swiped but
				// not reordered.
				var callback = new RoundSetupPlayerItemTouchHelperCallback(_workerFragment.Scorecard, 0, ItemTouchHelper.Start | ItemTouchHelper.End);
				callback.PlayerEntryItemSwiped += OnPlayerEntryItemSwiped;

				var helper = new ItemTouchHelper(callback);
				helper.AttachToRecyclerView(_roundSetupRecyclerView);
			}
			else
			{
				(_roundSetupRecyclerView.GetAdapter() as RoundSetupAdapter).SetScorecard(_workerFragment.Scorecard);
			}
		}

		/// <summary>
		/// Commits any earlier pending removal first, so only the latest swipe can be undone. The
		/// adapter position maps to a (position in section, section) pair, and the position in
		/// section is used as the player number.
		/// </summary>
		private void OnPlayerEntryItemSwiped(object sender, RoundSetupPlayerItemTouchHelperCallback.PlayerEntryItemSwipedArgs e)
		{
			CommitPlayerEntryRemovalIfAny();

			var adapter = (RoundSetupAdapter)_roundSetupRecyclerView.GetAdapter();
			var (positionInSection, section) = adapter.GetPositionInSection(e.AdapterPosition);
			var playerEntry = _workerFragment.Scorecard.GetEntryByPlayerNumber(positionInSection);
			
			if (playerEntry != null)
			{
				// Drops any error message stored under the swiped section.
				_workerFragment.ErrorMessages?.Remove(section);
				_workerFragment.Scorecard.DeletePlayingPartner(playerEntry);
				_workerFragment.LastRemovedPlayerEntry = playerEntry;
			}

			_selectedEntryIndex = positionInSection;
			_removedEntryIndex = section;

			// The section is refreshed even when no entry matched, but the undo snackbar appears
			// only after an actual removal.
			adapter.NotifySectionChanged(section);
			
			if (playerEntry != null)
			{
				ShowUndoSnackbar(UndoDuration, playerEntry);
			}
		}

		/// <summary>
		/// A null entry falls back to LastRemovedPlayerEntry for the name shown; the action calls
		/// UndoPlayingPartnerRemoval.
		/// </summary>
		private void ShowUndoSnackbar(int duration, Scorecard.ScoreEntryRec entry)
		{
			if (entry == null)
			{
				entry = _workerFragment.LastRemovedPlayerEntry;
			}

			string playerName = entry?.PlayerName;
			_undoSnackbar = Snackbar.Make(View, GetString(Resource.String.round_setup_playingPartnerRemoved, playerName), duration)
				.SetAction(Resource.String.round_setup_undoRemoval, (view) =>
				{
					UndoPlayingPartnerRemoval();
				})
				.SetActionTextColor(ContextCompat.GetColor(Context, Resource.Color.colorSecondary));

			_undoSnackbar.Show();
		}

		/// <summary>
		/// Puts back the pending removal. With no stored entry it clears PlayingPartner instead.
		/// Afterwards both markers are reset, so a second tap does nothing.
		/// </summary>
		private void UndoPlayingPartnerRemoval()
		{
			if (_removedEntryIndex == -1)
			{
				return; // no entry removed
			}

			if (_workerFragment.LastRemovedPlayerEntry == null)
			{
				_workerFragment.Scorecard.PlayingPartner = null;
			}
			else
			{
				_workerFragment.Scorecard.AddPlayingPartner(_workerFragment.LastRemovedPlayerEntry);
			}
			
			(_roundSetupRecyclerView.GetAdapter() as RoundSetupAdapter).NotifySectionChanged(_removedEntryIndex);

			_removedEntryIndex = -1;
			_workerFragment.LastRemovedPlayerEntry = null;
		}

		private void OnAddPlayingPartnerItemClicked(object sender, RoundSetupAdapter.ItemClickedEventArgs e)
		{
			if (e.Position == 0)
			{
				return; // Holders[0] is the scorecard owner. No support for editing yet.
			}

			// Leaving for the add-player screen makes any pending removal final; the clicked
			// position becomes the slot for the returned player.
			CommitPlayerEntryRemovalIfAny();
			_selectedEntryIndex = e.Position;

			var scorecardPlayerIntent = new Intent(Context, typeof(AddPlayingPartnerActivity))
				.PutExtra("solsavia.scorecard", JsonConvert.SerializeObject(_workerFragment.Scorecard));

			StartActivityForResult(scorecardPlayerIntent, AddPlayingPartnerRequest);
		}

		/// <summary>
		/// Makes the last swipe permanent: the undo snackbar goes away and the stored entry is
		/// forgotten, leaving nothing to undo.
		/// </summary>
		private void CommitPlayerEntryRemovalIfAny()
		{
			if (_removedEntryIndex == -1)
			{
				return;
			}

			_undoSnackbar?.Dismiss();

			_removedEntryIndex = -1;
			_workerFragment.LastRemovedPlayerEntry = null;
		}
		#endregion
		#region Handle WorkerFragment callbacks
		private void OnSaveRoundSetupTaskStarting()
		{
			// During a save the club progress bar shows and the content is hidden.
			SetProgressBarVisibility(true);
		}

		private void OnSaveRoundSetupTaskCompleted()
		{
			HideBookingProgress();
		}

		private void OnSaveRoundSetupTaskError()
		{
			// A failed save brings the content back so the user can try again.
			SetProgressBarVisibility(false);
		}

		private void OnSaveRoundSetupTaskResult()
		{
			// The saved scorecard returned by the service now sits in the worker and is what score
			// entry receives.
			StartScoreEntryAndFinish();
		}
		#endregion
		#region Activity state
		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);

			outState.PutInt(BookingProgressBarVisibilityKey, (int)_progressGroup.Visibility);
			// The scorecard is also written as JSON under the same key the activity intent uses.
			outState.PutString("solsavia.scorecard", JsonConvert.SerializeObject(_workerFragment.Scorecard));
		}

		public override async void OnStart()
		{
			base.OnStart();

			// get from the service only if the result is not availabe locally
			if (_workerFragment.Scorecard == null)
			{
				if (!_workerFragment.IsRunning)
				{
					await _workerFragment.GetScorecardAsync();
				}
			}
			else
			{
				// With a retained scorecard, for example after rotation, the views are rebuilt
				// without a network call.
				OnScorecardTaskResult();
			}
		}

		public override void OnStop()
		{
			base.OnStop();
		}
		#endregion
		/// <summary>
		/// Turns the looked-up player into a new non-primary entry. A null id becomes 0 and a null
		/// course handicap becomes 54. PlayerNum comes from _selectedEntryIndex. A null player adds
		/// nothing.
		/// </summary>
		private void OnLoadPlayerInfoTaskResult(Scorecard.PlayerRec player)
		{
			if (player == null)
			{
				return;
			}
			_workerFragment.Scorecard.AddPlayingPartner(
				new Scorecard.ScoreEntryRec
				{
					MemberOrNonAffiliateId = player.MemberOrNonAffiliateId ?? default(int),					
					Gender = player.Gender,
					HandicapIndex = player.HandicapIndex,
					CourseHandicap = player.CourseHandicap ?? 54,
					PlayerName = player.Name,
					IsPrimary = false,
					// set local properties
					PlayerNum = _selectedEntryIndex,
					IsGuest = player.IsGuest
				}
			);
		}

		private void OnLoadPlayerInfoTaskError(Func<Task> p)
		{
		}
		/// <summary>
		/// Shows the worker's error text in a short snackbar.
		/// </summary>
		private void OnLoadPlayerInfoTaskError(string errorMessage)
		{
			_errorSnackbar = Snackbar.Make(View, errorMessage, Snackbar.LengthShort);
			_errorSnackbar.Show();
		}
		#endregion
		#region Fragment
		/// <summary>
		/// Headless child fragment; with RetainInstance set, it and its tasks survive configuration
		/// changes. Each callback uses ParentFragment?., so it is skipped whenever the parent is
		/// not a RoundSetupFragment.
		/// </summary>
		private class WorkerFragment : BaseFragment
		{
			#region Fields
			private Task<Scorecard> _getScorecardTask;
			private CancellationTokenSource _getScorecardTaskCancellation;
			//
			private Task<Scorecard> _saveScorecardTask;
			private CancellationTokenSource _saveScorecardTaskCancellation;
			//
			private Scorecard _intentScorecard;
			private bool _isEditMode;
			//
			private Task<Scorecard.PlayerRec> _getPlayerInfoTask;
			private CancellationTokenSource _getPlayerInfoTaskCancellation;
			#endregion

			#region Methods
			#region Android lifecycle
			public override void OnCreate(Bundle savedInstanceState)
			{
				base.OnCreate(savedInstanceState);

				RetainInstance = true;
				// The activity intent supplies the scorecard JSON and the edit-mode flag; the load
				// request uses this scorecard's Id.
				_intentScorecard = JsonConvert.DeserializeObject<Scorecard>(Activity.Intent.GetStringExtra("solsavia.scorecard"));
				_isEditMode = Activity.Intent.GetBooleanExtra("solsavia.scorecard.isEditMode", defValue: false);
			}

			public override void OnActivityCreated(Bundle savedInstanceState)
			{
				base.OnActivityCreated(savedInstanceState);
			}

			public override void OnDestroy()
			{
				base.OnDestroy();
				// Cancels the load's token when the worker itself is destroyed.
				_getScorecardTaskCancellation?.Cancel();
			}
			#endregion
			/// <summary>
			/// Does nothing while a load is in flight. Otherwise it calls Starting, runs the
			/// service call on the thread pool, and in finally calls Completed even on failure.
			/// Result follows only on success, because every catch returns. Unauthorized access
			/// asks for login with a retry; an unreachable service passes a retry delegate to the
			/// error callback.
			/// </summary>
			public async Task GetScorecardAsync()
			{
				if (_getScorecardTask == null || _getScorecardTask?.IsCompleted == true)
				{
					var getScorecardTaskCancellation = _getScorecardTaskCancellation = new CancellationTokenSource();
					ParentFragment?.OnScorecardTaskStarting();

					try
					{
						_getScorecardTask = Task.Run(() => ScorecardService.GetPlayerScorecard(_intentScorecard.Id, _getScorecardTaskCancellation.Token));
						Scorecard = await _getScorecardTask;
					}
					catch (OperationCanceledException)
					{
						// (ignore operation cancelation)
						return;
					}
					catch (SolsaVia.Services.UnauthorizedAccessException)
					{
						SecurityManager.RequireLogin(async () => await GetScorecardAsync());
						return;
					}
					catch (ServiceUnreachableException)
					{
						ParentFragment?.OnScorecardTaskError(async () => await GetScorecardAsync());
						return;
					}
					catch (Exception)
					{
						ParentFragment?.OnScorecardTaskError();
						return;
					}
					finally
					{
						// The field is cleared only if it still holds this call's source, so a
						// newer call's source is kept; the local source is always disposed.
						if (getScorecardTaskCancellation == _getScorecardTaskCancellation)
						{
							_getScorecardTaskCancellation = null;
						}

						getScorecardTaskCancellation?.Dispose();
						ParentFragment?.OnScorecardTaskCompleted();
					}

					ParentFragment?.OnScorecardTaskResult();
				}
			}

			/// <summary>
			/// Same pattern as the load: it sends the current scorecard and restart flag, and the
			/// scorecard the service returns replaces Scorecard before the Result callback starts
			/// score entry.
			/// </summary>
			public async Task SaveScorecardAsync(bool restartRound)
			{
				if (_saveScorecardTask == null || _saveScorecardTask?.IsCompleted == true)
				{
					var saveScorecardTaskCancellation = _saveScorecardTaskCancellation = new CancellationTokenSource();
					ParentFragment?.OnSaveRoundSetupTaskStarting();
					try
					{
						_saveScorecardTask = Task.Run(() => ScorecardService.SaveRoundSetup(Scorecard, restartRound, saveScorecardTaskCancellation.Token));
						Scorecard = await _saveScorecardTask;
					}
					catch (OperationCanceledException)
					{
						// (ignore operation cancelation)
						return;
					}
					catch (SolsaVia.Services.UnauthorizedAccessException)
					{
						SecurityManager.RequireLogin(async () => await SaveScorecardAsync(restartRound));
						return;
					}
					catch (ServiceUnreachableException)
					{
						ParentFragment?.OnScorecardTaskError(async () => await SaveScorecardAsync(restartRound));
						return;
					}
					catch (Exception)
					{
						ParentFragment?.OnSaveRoundSetupTaskError();
						return;
					}
					finally
					{
						if (saveScorecardTaskCancellation == _saveScorecardTaskCancellation)
						{
							_saveScorecardTaskCancellation = null;
						}

						saveScorecardTaskCancellation?.Dispose();
						ParentFragment?.OnSaveRoundSetupTaskCompleted();
					}
					ParentFragment?.OnSaveRoundSetupTaskResult();
				}
			}

			public bool IsEditMode => _isEditMode;

			public async Task LoadPlayingPartnerInfo(int memberOrNonAffiliateId, int markerId, int? partnerScorecardId, ScorecardPlayer player)
			{
				// A lookup still running and not cancelled makes this call return at once.
				if (_getPlayerInfoTask?.IsCompleted == false && _getPlayerInfoTaskCancellation?.IsCancellationRequested == false)
				{
					return;
				}
				
				var getPlayerInfoTaskCancellation = _getPlayerInfoTaskCancellation = new CancellationTokenSource();
				Scorecard.PlayerRec playerInfo = null;
				
				try
				{
					// The handicap index is converted to decimal for the service call.
					_getPlayerInfoTask = ScorecardService.GetPlayerInfo(memberOrNonAffiliateId, markerId, partnerScorecardId, Convert.ToDecimal(player.HandicapIndex), player.IsGuest, getPlayerInfoTaskCancellation.Token);
					playerInfo = await _getPlayerInfoTask;
					
					if (playerInfo != null)
					{
						// A found player turns on the worker's side-match flag and takes the
						// picked player's guest flag; guests also keep the picked name and gender.
						this.IsSideMatchOn = true;
						playerInfo.IsGuest = player.IsGuest;

						if (playerInfo.IsGuest == true)
						{
							playerInfo.Name = player.Name;
							playerInfo.Gender = player.Gender.ToString();
						}
					}
				}
				catch (TaskCanceledException)  
				{
				}
				catch (SolsaVia.Services.UnauthorizedAccessException)
				{
					SecurityManager.RequireLogin(async () => await LoadPlayingPartnerInfo(memberOrNonAffiliateId, markerId, partnerScorecardId, player));
				}
				catch (ServiceUnreachableException ex)
				{
					ParentFragment?.OnLoadPlayerInfoTaskError(ex.Message);
				}
				catch (PlayerNotAllowedException ex)
				{
					ParentFragment?.OnLoadPlayerInfoTaskError(ex.Message);
				}
				catch (Exception ex)
				{
					ParentFragment?.OnLoadPlayerInfoTaskError(ex.Message);
				}
				finally
				{
					if (getPlayerInfoTaskCancellation == _getPlayerInfoTaskCancellation)
					{
						_getPlayerInfoTaskCancellation = null;
					}

					getPlayerInfoTaskCancellation.Dispose();
				}

				// Reached after every caught error as well, with playerInfo null on failure, which
				// the parent ignores.
				ParentFragment?.OnLoadPlayerInfoTaskResult(playerInfo);
			}

			/// <summary>
			/// Reflects the load task only; saves and player lookups are not counted.
			/// </summary>
			public bool IsRunning => _getScorecardTask?.IsCompleted == false;
			#endregion
			#region Properties
			/// <summary>
			/// False when the scorecard or its entries are null; true once any entry is primary.
			/// </summary>
			public bool RoundHasStarted => Scorecard?.Entries?.Any(e => e.IsPrimary) == true;

			public Scorecard Scorecard
			{
				get;
				// Replaced by the results of both load and save.
				private set;
			}

			public Scorecard.PlayerRec PlayingPartner
			{
				get;
				set;
			}

			public int? PlayingPartnerScorecardId
			{
				get;
				set;
			}

			public bool IsSideMatchOn
			{
				get;
				set;
			}

			public IDictionary<int, string> ErrorMessages
			{
				get;
				set;
			}

			/// <summary>
			/// Entry removed by the last swipe, kept for undo; cleared when the removal is
			/// committed or undone.
			/// </summary>
			public Scorecard.ScoreEntryRec LastRemovedPlayerEntry
			{
				get;
				set;
			}

			/// <summary>
			/// Hides the base property with a typed cast, giving null when the parent is another
			/// kind of fragment.
			/// </summary>
			private new RoundSetupFragment ParentFragment
			{
				get
				{
					return base.ParentFragment as RoundSetupFragment;
				}
			}

			public IMyGolfService MyGolfService { get; set; }
			public IScorecardService ScorecardService { get; set; }
			#endregion
		}
		#endregion
	}
}
