/*
 * Shows the fees a club charges on a green fee payment's day and returns the tapped one, as JSON
 * under solsavia.greenfee, to the activity that started it. A retained WorkerFragment reads the
 * payment from the starting intent's solsavia.greenFeePayment extra, loads the fees and keeps
 * them, so OnStart after a recreation only binds them again. The load reports to
 * OnClubFeesTaskStarting, then OnClubFeesTaskCompleted, and then either an error handler or
 * OnClubFeesTaskResult, which fills ClubFeeAdapter and shows or hides the no-fees text.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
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
using UnauthorizedAccessException = SolsaVia.Services.UnauthorizedAccessException;

namespace SolsaVia.TeeBooking.Mobile.UI.GreenFeePayments
{
    // Picks the green fee for an empty place of a green fee payment from the club's fees of that day.
    [Activity(Theme = "@style/Theme.TeeBooking")]
    public class AddGreenFeePaymentEntryActivity : SecondaryActivity
    {
        /// <summary>
        /// The tag is the string "WorkerFragment", used to find the retained worker again after a
        /// recreation.
        /// </summary>
        private const string WorkerTag = nameof(WorkerFragment);

        private ClubFeeAdapter _adapter;
        private Snackbar _errorSnackbar;
        private ViewGroup _mainLayout;
        private TextView _noFeesText;
        private ProgressBar _progressBar;
        private WorkerFragment _workerFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A recreated activity finds the retained fragment by tag; only a first creation adds
            // a new one.
            _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;
            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }

            SetContentView(Resource.Layout.activity_add_greenfee_entry);
            SetTitle(Resource.String.booking_addPlayer);
            InitializeToolbar();

            _mainLayout = FindViewById<ViewGroup>(Resource.Id.addGreenFeeEntry_mainLayout);
            _noFeesText = FindViewById<TextView>(Resource.Id.addGreenFeeEntry_noFeesText);
            _progressBar = FindViewById<ProgressBar>(Resource.Id.addGreenFeeEntry_progressBar);

            _adapter = new ClubFeeAdapter();
            // A tap returns the fee at once and closes the screen.
            _adapter.ItemClicked += (sender, fee) => SetResultAndFinish(fee);

            var recyclerView = FindViewById<RecyclerView>(Resource.Id.addGreenFeeEntry_feeRecycler);
            recyclerView.SetLayoutManager(new LinearLayoutManager(this));
            recyclerView.SetAdapter(_adapter);
        }

        protected override async void OnStart()
        {
            base.OnStart();

            // Fees stay null until a load succeeds, so a failed or cancelled load is tried again
            // at the next start.
            if (_workerFragment.Fees == null)
            {
                await _workerFragment.GetClubFeesAsync();
            }
            else
            {
                OnClubFeesTaskResult();
            }
        }

        private void SetResultAndFinish(ClubFeeDetail fee)
        {
            SetResult(Result.Ok, new Intent().PutExtra("solsavia.greenfee", JsonConvert.SerializeObject(fee)));
            Finish();
        }

        private void OnClubFeesTaskCompleted()
        {
            _progressBar.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Used when the service is unreachable: the message has a retry action in the accent
        /// colour that reloads the fees.
        /// </summary>
        private void OnClubFeesTaskError(Action callback)
        {
            var messageId = IsConnected ? Resource.String.errorDialog_messageNoResponse : Resource.String.errorDialog_messageNoNetwork;

            _errorSnackbar = Snackbar
                .Make(_mainLayout, messageId, Snackbar.LengthLong)
                .SetAction(Resource.String.errorDialog_retry, view => callback())
                .SetActionTextColor(ContextCompat.GetColor(this, Resource.Color.accent));
            _errorSnackbar.Show();
        }

        /// <summary>
        /// Used for other errors, with a short message and no retry.
        /// </summary>
        private void OnClubFeesTaskError()
        {
            _errorSnackbar = Snackbar.Make(_mainLayout, Resource.String.greenfee_loadFeeError, Snackbar.LengthShort);
            _errorSnackbar.Show();
        }

        private void OnClubFeesTaskResult()
        {
            _adapter.SetFees(_workerFragment.Fees);
            // Fees is never null here, since the load stores an empty list instead; zero fees show
            // the no-fees text.
            _noFeesText.Visibility = _workerFragment.Fees.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        private void OnClubFeesTaskStarting()
        {
            _errorSnackbar?.Dismiss();
            _progressBar.Visibility = ViewStates.Visible;
        }

        // The fees: name, holes and amount; a tap picks one.
        private class ClubFeeAdapter : RecyclerView.Adapter
        {
            private IList<ClubFeeDetail> _fees;

            public event EventHandler<ClubFeeDetail> ItemClicked;

            /// <summary>
            /// Zero rows until SetFees is called.
            /// </summary>
            public override int ItemCount => _fees?.Count ?? 0;

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                var context = holder.ItemView.Context;
                var fee = _fees[position];
                var viewHolder = (FeeViewHolder)holder;

                viewHolder.NameText.Text = fee.Name;
                // Shows 18 or 9 holes and the fee formatted with the currency format string, e.g.
                // a nine-hole fee gives 9 and its amount.
                viewHolder.DetailsText.Text = context.GetString(Resource.String.addGreenFeeEntry_feeDetails, fee.IsEighteenHoles ? 18 : 9,
                    fee.GreenFee.ToString(context.GetString(Resource.String.solsavia_currency_format)));
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var view = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.listitem_default_two_line, parent, false);
                // The fee is looked up by position at click time, so the holder does not keep a
                // fee of its own.
                return new FeeViewHolder(view, position => ItemClicked?.Invoke(this, _fees[position]));
            }

            public void SetFees(IList<ClubFeeDetail> fees)
            {
                _fees = fees;
                NotifyDataSetChanged();
            }

            private class FeeViewHolder : RecyclerView.ViewHolder
            {
                public FeeViewHolder(View itemView, Action<int> clickHandler) : base(itemView)
                {
                    // AdapterPosition is read when tapped, so it matches the row's position at
                    // that time.
                    itemView.Click += (sender, e) => clickHandler(AdapterPosition);

                    NameText = itemView.FindViewById<TextView>(Resource.Id.primaryText);
                    DetailsText = itemView.FindViewById<TextView>(Resource.Id.details);
                }

                public TextView NameText { get; }

                public TextView DetailsText { get; }
            }
        }

        private class WorkerFragment : BaseFragment
        {
            private CancellationTokenSource _clubFeesTaskCancellation;

            public IList<ClubFeeDetail> Fees { get; private set; }

            public GreenFeePayment GreenFeePayment { get; private set; }

            public ITeeBookingService TeeBookingService { get; set; }

            private new AddGreenFeePaymentEntryActivity Activity => base.Activity as AddGreenFeePaymentEntryActivity;

            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);

                RetainInstance = true;

                // Activity is attached during OnCreate; the caller must set the payment extra,
                // since the load reads its date, club and course.
                GreenFeePayment = JsonConvert.DeserializeObject<GreenFeePayment>(Activity.Intent.GetStringExtra("solsavia.greenFeePayment"));
            }

            public override void OnDestroy()
            {
                base.OnDestroy();

                // A load still running when the fragment is destroyed is cancelled.
                _clubFeesTaskCancellation?.Cancel();
            }

            // The fees that the club charges the member, or a guest, on the payment's day, for either number of holes.
            public async Task GetClubFeesAsync()
            {
                // A new load cancels the one before; the local copy lets the finally block tell
                // whether a newer load replaced the field.
                _clubFeesTaskCancellation?.Cancel();
                var clubFeesTaskCancellation = _clubFeesTaskCancellation = new CancellationTokenSource();
                Activity?.OnClubFeesTaskStarting();

                IList<ClubFeeDetail> fees;
                try
                {
                    // The member id comes from the passportId claim, e.g. "1234" gives 1234;
                    // without that claim null is sent, and a value that is not a number throws
                    // into the general catch.
                    var memberId = SecurityManager.User.FindFirst("passportId") is Claim claim ? Convert.ToInt32(claim.Value) : (int?)null;
                    fees = await Task.Run(() => TeeBookingService.GetClubFeesAsync(GreenFeePayment.Date, GreenFeePayment.ClubId, GreenFeePayment.CourseId,
                        memberId, null, null, null, clubFeesTaskCancellation.Token));
                }
                catch (OperationCanceledException)
                {
                    // A cancelled load shows no error and leaves Fees unchanged.
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // After a login the fees are loaded again.
                    SecurityManager.RequireLogin(async () => await GetClubFeesAsync());
                    return;
                }
                catch (ServiceUnreachableException)
                {
                    Activity?.OnClubFeesTaskError(async () => await GetClubFeesAsync());
                    return;
                }
                catch (Exception)
                {
                    Activity?.OnClubFeesTaskError();
                    return;
                }
                finally
                {
                    // Only the newest load clears the field and hides the progress bar.
                    if (clubFeesTaskCancellation == _clubFeesTaskCancellation)
                    {
                        _clubFeesTaskCancellation = null;
                        Activity?.OnClubFeesTaskCompleted();
                    }
                    clubFeesTaskCancellation.Dispose();
                }

                // A null answer from the service becomes an empty list, which shows the no-fees
                // text.
                Fees = fees ?? new List<ClubFeeDetail>();
                Activity?.OnClubFeesTaskResult();
            }
        }
    }
}
