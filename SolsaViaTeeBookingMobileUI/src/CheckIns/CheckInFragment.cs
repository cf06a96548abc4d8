/*
 * Runs a visitor check-in form. A course picked in a separate activity, plus name, email, phone,
 * address and purpose of visit, are written into one VisitorCheckIn record as the fields change.
 * Saving validates the record and hands it to a child WorkerFragment, which is found by tag so a
 * recreated fragment reuses it. The worker sends the parent's record through
 * RegistrationService.CheckIn on a background task and reports failures through the parent's error
 * dialog. On success the parent broadcasts a navigation intent and finishes its activity with an
 * Ok result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Transitions;
using AndroidX.Fragment.App;
using AndroidX.LocalBroadcastManager.Content;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Security;
using SolsaVia.Services;
using Google.Android.Material.TextField;
using Newtonsoft.Json;
using Clubs = SolsaVia.TeeBooking.Mobile.UI.Clubs;
using AndroidX.RecyclerView.Widget;

namespace SolsaVia.TeeBooking.Mobile.UI.CheckIns
{
    public class CheckInFragment : BaseFragment
    {
        /// <summary>
        /// Only AddClubRequest results are acted on in OnActivityResult.
        /// </summary>
        private const int AddClubRequest = 1;
        private const int ViewTermsConditionsRequest = 2;
        /// <summary>
        /// The record every form handler writes into and the worker sends when checking in.
        /// </summary>
        private readonly VisitorCheckIn _guest = new VisitorCheckIn();
        /// <summary>
        /// The spinner's entries come from a resource array whose first position is a placeholder,
        /// so spinner position n maps to list entry n - 1.
        /// </summary>
        private readonly IList<PurposeOfVisit> _purposeOfVisitList = PurposeOfVisit.GetDefaultOptions();
        
        private int _selectedPurposeOfVisitIndex = -1;

        #region Fields

        /// <summary>
        /// Tag used to find the existing worker fragment again after the fragment is recreated.
        /// </summary>
        private const string WorkerTag = "WorkerFragment";
        private const string CheckInAlertDialogTag = "solsavia.checkInAlertDialog";

        private TextView _clubEditText;
        private EditText _fullNameEditText;
        private EditText _emailAddressEditText;
        private EditText _phoneEditText;
        private EditText _addressText;
        private Button _saveButton;
        private Spinner _purposeSpinner;
        private Button _termsConditionsButton;
        private WorkerFragment _workerFragment;

        private Course _selectedCourse;

        //Error Messages
        private TextInputLayout _nameInputLayout;
        private TextInputLayout _emailInputLayout;
        private TextInputLayout _phoneInputLayout;
        private TextInputLayout _addressInputLayout;

        #endregion

        #region Methods

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            View.Inflate(Context, Resource.Layout.fragment_check_in, null);
            
            Activity.SetTitle(Resource.String.CheckInTitle);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                EnterTransition = new Slide((int) GravityFlags.End);
                ExitTransition = new Slide((int) GravityFlags.Start);
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == AddClubRequest && resultCode == (int) Result.Ok)
            {
                OnSearchClubSelectedResult(data);
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // A worker is created and added only when none is registered under the tag, so an
            // existing worker and its check-in task are reused.
            _workerFragment = ChildFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

            if (_workerFragment == null)
            {
                _workerFragment = new WorkerFragment();

                ChildFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_check_in, container, false);
            
            //Club edit text and the event handler
            _clubEditText = view.FindViewById<TextView>(Resource.Id.check_in_club);
            _clubEditText.Click += OnClubEditTextClicked;
            _clubEditText.Text = _selectedCourse == null ? "Select Club" : _selectedCourse.Name;

            //Full name edit text and its event handler
            _nameInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.check_in_name_input_layout);
            _fullNameEditText = view.FindViewById<EditText>(Resource.Id.check_in_name);
            // Each field writes straight into _guest, so validation and check-in read _guest
            // rather than the text boxes.
            _fullNameEditText.AfterTextChanged += (sender, args) => { _guest.Name = _fullNameEditText.Text; };

            //email edit text and its event handler
            _emailInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.country_code_input_layout);
            _emailAddressEditText = view.FindViewById<EditText>(Resource.Id.CheckInEmailAddress);
            _emailAddressEditText.AfterTextChanged += (sender, args) =>
            {
                _guest.EmailAddress = _emailAddressEditText.Text;
            };
            _emailAddressEditText.FocusChange += (s, e) =>
            {
                // While the email box has focus the window pans, rather than resizes, for the soft
                // keyboard.
                if (e.HasFocus)
                    Activity?.Window.SetSoftInputMode(SoftInput.AdjustPan);
            };

            //phone edit text and its event handler
            _phoneInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.phone_input_layout);
            _phoneEditText = view.FindViewById<EditText>(Resource.Id.check_in_phone);
            _phoneEditText.AfterTextChanged += (sender, args) => { _guest.PhoneNumber = _phoneEditText.Text; };

            //address edit text and the event handler
            _addressInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.address_input_layout);
            _addressText = view.FindViewById<EditText>(Resource.Id.check_in_address);
            _addressText.AfterTextChanged += (sender, args) => { _guest.Address = _addressText.Text; };

            _purposeSpinner = view.FindViewById<Spinner>((Resource.Id.check_in_purpose));
            // Selecting the placeholder at position 0 clears the purpose, which makes validation
            // fail.
            _purposeSpinner.ItemSelected += (s, a) =>
            {
                if (a.Position != 0)
                    _guest.Purpose = _purposeOfVisitList[a.Position-1].Key;
                else
                    _guest.Purpose = null;
            };

            var adapter = ArrayAdapter.CreateFromResource(Context, Resource.Array.Purpose,
                Android.Resource.Layout.SimpleSpinnerDropDownItem);
            _purposeSpinner.Adapter = adapter;
            _purposeSpinner.Selected = false;
           
            _saveButton = view.FindViewById<Button>(Resource.Id.check_in_save_button);
            _saveButton.Click += OnSaveButtonClick;

            _termsConditionsButton = view.FindViewById<Button>(Resource.Id.check_in_terms_button);
            _termsConditionsButton.Click += OnTermsConditionsButtonClick;
            
            // Profile values fill only _guest here; OnStart copies them into the text boxes for
            // signed-in users.
            var user = SecurityManager?.User?.Profile;
            if (user != null)
            {
                _guest.Name = user.Name;
                _guest.EmailAddress = user.Email;
                _guest.PhoneNumber = user.PhoneNumber;
                _guest.Address = user.Address;
            }

            return view;
        }

        public override async void OnStart()
        {
            base.OnStart();

            if (SecurityManager?.User?.Identity?.IsAuthenticated == true)
            {
                // Setting Text fires AfterTextChanged, which writes the same values back into
                // _guest.
                _fullNameEditText.Text = _guest?.Name;
                _emailAddressEditText.Text = _guest?.EmailAddress;
                _phoneEditText.Text = _guest?.PhoneNumber;
                _addressText.Text = _guest.Address;
            }
        }
        
        private void OnClubEditTextClicked(object sender, EventArgs e)
        {
            Intent searchIntent = new Intent(Context, typeof(Clubs.CoursesActivity));
            StartActivityForResult(searchIntent, AddClubRequest);
        }

        private async void OnSaveButtonClick(object sender, EventArgs e)
        {
            // The check-in starts only when every validation check passes.
            if (ValidateForm() == true)
                await _workerFragment.CheckInAsync();
        }

        private void OnTermsConditionsButtonClick(object sender, EventArgs e)
        {
            Intent intent = new Intent(Context, typeof(ViewTermsConditionsActivity));
            StartActivityForResult(intent, ViewTermsConditionsRequest);
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
        }

        private void OnCheckInTaskResult()
        {
            SetResultAndFinish();
        }

        private void SetResultAndFinish()
        {
            // Signed-in users are sent to bookings and others to clubs.
            string action = SecurityManager?.User?.Identity?.IsAuthenticated == true
                ? "solsavia.navigateToBookings"
                : "solsavia.navigateToClubs";

            // The extra carries the success message as a string resource id, not as text.
            var response = new Intent(action).PutExtra("solsavia.message", Resource.String.CheckInSuccess);

            LocalBroadcastManager.GetInstance(Context).SendBroadcast(response);

            Activity.SetResult(Result.Ok, response);
            Activity.Finish();
        }

        private void OnSearchClubSelectedResult(Intent data)
        {
            if (data == null)
            {
                return;
            }

            // The chosen course arrives as JSON. A null course gives ClubId 0 and a null CourseId.
            var selectedCourse = JsonConvert.DeserializeObject<Course>(data.GetStringExtra("solsavia.course"));
            _selectedCourse = selectedCourse;
            _guest.ClubId = selectedCourse?.ClubId ?? 0;
            _guest.CourseId = selectedCourse?.Id;
            _clubEditText.Text = _selectedCourse?.Name;
        }
        #endregion

        #region Validation Methods

        /// <summary>
        /// Clears all inline errors, then stops at the first failing check in this order: course,
        /// name, email, phone, address, purpose. Course and purpose failures appear in a dialog;
        /// the others show on their input layouts.
        /// </summary>
        private bool ValidateForm()
        {
            bool result = false;

            _nameInputLayout.Error = _emailInputLayout.Error = _phoneInputLayout.Error = _addressInputLayout.Error = null;

            if (_selectedCourse == null)
            {
                ShowError(GetString(Resource.String.SearchCourseInputNoSelectionErrorText));
                return result;
            }

            if (string.IsNullOrEmpty(_guest.Name))
            {
                _nameInputLayout.Error = GetString(Resource.String.NameValidationMessage);
                return result;
            }

            if (string.IsNullOrEmpty(_guest.EmailAddress))
            {
                _emailInputLayout.Error = GetString(Resource.String.EmailValidationMessage);
                return result;
            } 

            if (string.IsNullOrEmpty(_guest.PhoneNumber))
            {
                _phoneInputLayout.Error = GetString(Resource.String.PhoneValidationMessage);
                return result;
            }
            
            if (string.IsNullOrEmpty(_guest.Address))
            {
                _addressInputLayout.Error = GetString(Resource.String.AddressValidationMessage);
                return result;
            }

            if (string.IsNullOrEmpty(_guest.Purpose))
            {
                ShowError(GetString(Resource.String.PurposeValidationMessage));
                return result;
            }

            result = true;

            return result;
        }

        /// <summary>
        /// Shows nothing when the fragment is not added, is detached or is hidden. The title and
        /// message are set only when titleId is 0.
        /// </summary>
        void ShowError(string message = null, int titleId = 0)
        {
            if (!IsAdded || IsDetached || IsHidden)
            {
                return;
            }

            var dialog = new AlertDialogFragment()
                         .SetPositiveButton(Android.Resource.String.Ok);

            if (titleId == 0)
            {
                dialog.SetTitle(Resource.String.GenericBookingChangeErrorTitle);

                if (!string.IsNullOrEmpty(message))
                {
                    dialog.SetMessage(message);
                }
            }

            dialog.Show(FragmentManager, CheckInAlertDialogTag);
        }

        #endregion

        /// <summary>
        /// Performs the check-in call for its parent CheckInFragment and calls back into the
        /// parent's error and success methods.
        /// </summary>
        public class WorkerFragment : BaseFragment
        {
            #region Fields

            /// <summary>
            /// The token source for the check-in in progress; it is cleared when that run ends.
            /// </summary>
            private CancellationTokenSource _checkInTaskCancellation;
            /// <summary>
            /// The last check-in task; while it is running, further calls return at once.
            /// </summary>
            private Task<bool> _checkinTask;

            #endregion
            
            #region Properties

            /// <summary>
            /// Hides the base property with a cast; it is null when the parent is not a
            /// CheckInFragment.
            /// </summary>
            private CheckInFragment ParentFragment => base.ParentFragment as CheckInFragment;
            
            public IMyGolfService MyGolfService { get; set; }

            public IRegistrationService RegistrationService { get; set; }

            #endregion

            #region Task Runners

            public async Task CheckInAsync()
            {
                // A second tap on save while a check-in is running is ignored.
                if (_checkinTask?.IsCompleted == false)
                {
                    return;
                }

                // A local copy lets the finally block tell whether a later call has replaced the
                // field.
                var checkInTaskCancellation = _checkInTaskCancellation = new CancellationTokenSource();

                var success = false;

                try
                {
                    // The parent's _guest is read on the background thread when the task runs.
                    _checkinTask = Task.Run(() => { return RegistrationService.CheckIn(ParentFragment._guest, checkInTaskCancellation.Token); });

                    success = await _checkinTask;
                }
                catch (TaskCanceledException)
                {
                    // Ignore
                    return;
                }
                catch (SolsaVia.Services.UnauthorizedAccessException)
                {
                    // After the user logs in, the same check-in is tried again.
                    SecurityManager.RequireLogin(async () =>
                    {
                        await CheckInAsync();
                    });

                    return;
                }
                catch (ServiceUnreachableException)
                {
                    ParentFragment.ShowError(Context.GetString(Resource.String.ReachabilityText));
                    return;
                }
                catch (Exception)
                {
                    ParentFragment.ShowError("Failed to check-in. Please try again.");
                    return;
                }
                finally
                {
                    // Avoid setting it to null if it's been re-set.
                    if (checkInTaskCancellation == _checkInTaskCancellation)
                    {
                        _checkInTaskCancellation = null;
                    }

                    // The local token source is always disposed, even when the field now points to
                    // a newer one.
                    checkInTaskCancellation.Dispose();
                }

                // A false result from the service shows the same message as an unexpected
                // exception.
                if (!success)
                {
                    ParentFragment.ShowError("Failed to check-in. Please try again.");
                    return;
                }

                // On success the parent broadcasts its navigation intent and finishes the
                // activity.
                ParentFragment?.OnCheckInTaskResult();
            }

            #endregion
        }
    }
}
