/*
 * Runs the login screen: it signs a member in with a user name and password, retries a stored
 * sign-in, waits out a sign-out, and also answers sign-in requests that arrive with an account
 * authenticator response. The nested worker fragment is retained across recreation and owns the
 * running tasks, calling back into whichever LoginActivity is attached in the order Starting, then
 * Error or nothing, then Completed, then Result on success only. A successful sign-in leads to
 * loading the check-in status, then the user profile, which is saved as JSON in shared preferences
 * before Start opens MainActivity or finishes. In the authenticator flow, Finish reports success
 * or cancellation through the response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Accounts;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Fragment.App;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.CheckIns;
using SolsaVia.Security;
using SolsaVia.Services;
using Newtonsoft.Json;
using AA = Android.App;

namespace SolsaVia.TeeBooking.Mobile.UI.Login {

  [AA.Activity(NoHistory = true, Theme = "@style/Theme.TeeBooking.Login", WindowSoftInputMode = SoftInput.AdjustResize)]
  public class LoginActivity : BaseActivity {

    /// <summary>
    /// UI-less fragment that holds each operation's task and cancellation source. Callbacks go
    /// through the Activity property, read at call time, so after a rotation they reach the new
    /// activity, and while detached they are skipped.
    /// </summary>
    class WorkerFragment : BaseFragment {

      Task<bool> _autoLoginTask;
      CancellationTokenSource _autoLoginTaskCancellation;
      Task<LoginResult> _loginTask;
      CancellationTokenSource _loginTaskCancellation;
      Task<UserProfile> _userProfileTask;
      CancellationTokenSource _userProfileTaskCancellation;

      public override void OnCreate(Bundle savedInstanceState) {
        base.OnCreate(savedInstanceState);

        // Keeps this object and its task fields alive when the activity is recreated, so an
        // operation started before a rotation still finishes and reports to the new activity.
        RetainInstance = true;
      }

      public override void OnDestroy() {
        base.OnDestroy();

        // A task that observes its token ends with OperationCanceledException, which the operation
        // methods catch and return on without an error callback; the sources may already be null
        // after completion, hence the null checks.
        _autoLoginTaskCancellation?.Cancel();
        _autoLoginTaskCancellation?.Dispose();

        _loginTaskCancellation?.Cancel();
        _loginTaskCancellation?.Dispose();

        _userProfileTaskCancellation?.Cancel();
        _userProfileTaskCancellation?.Dispose();
      }

      public async Task AutoLoginAsync() {
        // `?.IsCompleted == false` is true only when a task exists and is still running; a null
        // task yields null, so a first call goes ahead and a second tap while running does
        // nothing.
        if (_autoLoginTask?.IsCompleted == false) {
          return;
        }

        // The local and the field start as the same source; the finally clears the field only if
        // it still refers to this call's source.
        using (var autoLoginTaskCancellation = _autoLoginTaskCancellation = new CancellationTokenSource()) {
          Activity?.OnAutoLoginTaskStarting();

          try {
            _autoLoginTask = SecurityManager.AutoLoginAsync(autoLoginTaskCancellation.Token);

            await _autoLoginTask;
          } catch (OperationCanceledException) {
            return;
          } catch (Exception ex) {
            Activity?.OnAutoLoginTaskError(ex);
            return;
          } finally {
            if (autoLoginTaskCancellation == _autoLoginTaskCancellation) {
              _autoLoginTaskCancellation = null;
            }

            // Runs on success, on cancellation and after OnAutoLoginTaskError, so the screen can
            // always settle its progress bar; the Result callback below follows only on success.
            Activity?.OnAutoLoginTaskCompleted();
          }

          Activity?.OnAutoLoginTaskResult();
        }
      }

      LoginActivity Activity {
        get {
          return base.Activity as LoginActivity;
        }
      }

      public IRegistrationService RegistrationService {
        get; set;
      }

      public async Task LoginAsync(string userName, string password) {
        if (_loginTask?.IsCompleted == false) {
          return;
        }

        using (var loginTaskCancellation = _loginTaskCancellation = new CancellationTokenSource()) {
          Activity?.OnLoginTaskStarting();

          LoginResult? result = null;

          try {
            // The task is stored before it is awaited so the guard above sees it as running during
            // the await.
            result = await (_loginTask = SecurityManager.LoginAsync(userName, password, loginTaskCancellation.Token));
          } catch (OperationCanceledException) {
            return;
          } catch (Exception ex) {
            Activity?.OnLoginTaskError(ex);
            return;
          } finally {
            if (loginTaskCancellation == _loginTaskCancellation) {
              _loginTaskCancellation = null;
            }

            Activity?.OnLoginTaskCompleted();
          }

          Activity?.OnLoginTaskResult(result);
        }
      }

      public async Task GetUserProfileAsync() {
        if (_userProfileTask?.IsCompleted == false) {
          return;
        }

        using (var userProfileTaskCancellation = _userProfileTaskCancellation = new CancellationTokenSource()) {
          Activity?.OnUserProfileTaskStarting();

          UserProfile profile = null;

          try {
            // Task.Run starts the service call on the thread pool, while the await resumes on the
            // captured context before the callbacks touch views.
            profile = await (_userProfileTask = Task.Run(() => UserService.GetUserProfileAsync(userProfileTaskCancellation.Token)));
          } catch (OperationCanceledException) {
            return;
          } catch (Exception ex) {
            Activity?.OnUserProfileTaskError(ex);
            return;
          } finally {
            if (userProfileTaskCancellation == _userProfileTaskCancellation) {
              _userProfileTaskCancellation = null;
            }

            Activity?.OnUserProfileTaskCompleted();
          }

          Activity?.OnUserProfileTaskResult(profile);
        }
      }

      /// <summary>
      /// Has no running guard and no callbacks: every exception, including cancellation, is
      /// swallowed and the user's check-in status stays as it was. It passes
      /// CancellationToken.None, so OnDestroy cannot cancel it.
      /// </summary>
      public async Task LoadCheckInStatus() {
        CheckInStatus status;

        try {
          status = await Task.Run(() => RegistrationService.GetCheckInStatus(CancellationToken.None));
        } catch(Exception) {
          return;
        }

        SecurityManager.User.CheckInStatus = status;
      }

      public IUserService UserService {
        get; set;
      }
    }

    const string AlertDialogTag = "solsavia.loginAlert";
    /// <summary>
    /// Bundle key under which the progress bar visibility survives recreation.
    /// </summary>
    const string ProgressBarVisibilityKey = "solsavia.progressBarVisibility";
    /// <summary>
    /// Tag used to find the retained worker fragment again after recreation.
    /// </summary>
    const string WorkerTag = "WorkerFragment";

    /// <summary>
    /// Non-null only when started by the account manager; _resultBundle then decides between
    /// reporting success and reporting a cancel in Finish.
    /// </summary>
    AccountAuthenticatorResponse _accountAuthenticatorResponse;
    Button _guestButton;
    bool _isLaunching;
    bool _isLoggingOut;
    Button _loginButton;
    ViewGroup _loginLayout;
    EditText _passwordField;
    ProgressBar _progressBar;
    Bundle _resultBundle;
    EditText _userNameField;
    WorkerFragment _workerFragment;

    /// <summary>
    /// Three cases: a normal launch just finishes; an authenticator request with no result bundle
    /// reports Canceled; one with a bundle reports the result and closes every activity of this
    /// task affinity. The response is cleared so it is answered once.
    /// </summary>
    public override void Finish() {
      if(_accountAuthenticatorResponse == null) {
        base.Finish();
      } else if(_resultBundle == null) {
        _accountAuthenticatorResponse.OnError((int)ErrorCode.Canceled, "canceled");
        _accountAuthenticatorResponse = null;
        base.Finish();
      } else {
        _accountAuthenticatorResponse.OnResult(_resultBundle);
        _accountAuthenticatorResponse = null;
        FinishAffinity();
      }
    }

    protected override void OnCreate(Bundle savedInstanceState) {
      base.OnCreate(savedInstanceState);

      // OnRequestContinued tells the waiting account manager that the request is being handled
      // here.
      _accountAuthenticatorResponse = Intent.GetParcelableExtra("accountAuthenticatorResponse") as AccountAuthenticatorResponse;

      if(_accountAuthenticatorResponse != null) {
        _accountAuthenticatorResponse.OnRequestContinued();

        // Already holding an access token: a toast shows and, with a null result bundle, Finish
        // reports the request as canceled.
        if(((SolsaViaIdentity)SecurityManager.User.Identity).AccessToken != null) {
          Toast.MakeText(this, Resource.String.member_areadylogged, ToastLength.Short).Show();

          _resultBundle = null;
          Finish();
          return;
        }
      } 

      // Defaults mean a plain launch shows the guest button and does not wait for a sign-out.
      _isLaunching = Intent.GetBooleanExtra("solsavia.launch", true);
      _isLoggingOut = Intent.GetBooleanExtra("solsavia.logout", false);

      // Reuses the retained fragment after recreation; adding a new one each time would lose the
      // running tasks.
      _workerFragment = SupportFragmentManager.FindFragmentByTag(WorkerTag) as WorkerFragment;

      if(_workerFragment == null) {
        _workerFragment = new WorkerFragment();

        SupportFragmentManager.BeginTransaction().Add(_workerFragment, WorkerTag).Commit();
      }

      SetContentView(Resource.Layout.Activity_Login);

      _guestButton = FindViewById<Button>(Resource.Id.guestButton);
      _guestButton.Visibility = _isLaunching ? ViewStates.Visible : ViewStates.Gone;
      _guestButton.Click += OnGuestButtonClick;

      _loginButton = FindViewById<Button>(Resource.Id.loginButton);
      _loginButton.Click += OnLoginButtonClick;

      _loginLayout = FindViewById<ViewGroup>(Resource.Id.layout_login);

      _passwordField = FindViewById<EditText>(Resource.Id.passwordField);
      _passwordField.EditorAction += OnPasswordFieldEditorAction;

      _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);

      _userNameField = FindViewById<EditText>(Resource.Id.userNameField);

      // The remembered user name is prefilled only outside the authenticator flow.
      if(_accountAuthenticatorResponse == null) {
        _userNameField.Text = SecurityManager.User.Identity.Name;
      }

      // Landscape allows the full-screen extract editor, portrait forbids it.
      if(Resources.Configuration.Orientation == Orientation.Landscape) {
        RemoveImeFlags(_userNameField, ImeFlags.NoExtractUi);
        RemoveImeFlags(_passwordField, ImeFlags.NoExtractUi);
      } else {
        AddImeFlags(_userNameField, ImeFlags.NoExtractUi);
        AddImeFlags(_passwordField, ImeFlags.NoExtractUi);
      }

      if(savedInstanceState != null) {
        // Falls back to the bar's current visibility if the key is absent.
        var visibility = (ViewStates)savedInstanceState.GetInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);

        SetProgressBarVisibilityInternal(visibility == ViewStates.Visible);
      }
    }

    protected override void OnResume() {
      base.OnResume();

      _workerFragment.ShowPendingDialogIfAny();
    }

    protected override void OnSaveInstanceState(Bundle outState) {
      base.OnSaveInstanceState(outState);

      outState.PutInt(ProgressBarVisibilityKey, (int)_progressBar.Visibility);
    }

    protected override async void OnStart() {
      base.OnStart();

      // Runs the start-up logic only on the first run and never in the authenticator flow.
      if(!IsFirstRun || _accountAuthenticatorResponse != null) {
        return;
      }

      if(_isLoggingOut) {
        // Subscribes before checking the token, so a sign-out that ends right after the check is
        // still caught.
        SecurityManager.Unauthenticated += OnSecurityManagerUnauthenticated;

        SetProgressBarVisibilityInternal(true);

        // The sign-out may have ended before this screen started.
        if(((SolsaViaIdentity)SecurityManager.User.Identity).AccessToken == null) {
          OnSecurityManagerUnauthenticated(this, EventArgs.Empty);
        }
      } else {
        var id = (SolsaViaIdentity)SecurityManager.User.Identity;

        // Authenticated goes straight to member start; only an access token goes through
        // auto-login; neither leaves the form shown. OnAutoLoginTaskResult is async void, so
        // AutoLoginAsync can return before member start completes; by then the user is
        // authenticated and the check below skips the guest status load.
        if(id.IsAuthenticated) {
          SecurityManager.Start();

          await StartAsMemberAsync();
        } else if(id.AccessToken != null) {
          await _workerFragment.AutoLoginAsync();
        }

        if(!SecurityManager.User.Identity.IsAuthenticated) {
          await _workerFragment.LoadCheckInStatus();
        }
      }
    }

    static void AddImeFlags(EditText editText, ImeFlags flags) {
      // ImeOptions is typed ImeAction but also carries flag bits, so both are cast to int and
      // ORed.
      editText.ImeOptions = (ImeAction)((int)editText.ImeOptions | (int)flags);
    }

    /// <summary>
    /// Swallows every sign-out failure so the dialog handlers can always go on to hide the progress
    /// bar.
    /// </summary>
    async Task LogoutAsync() {
      try {
        await SecurityManager.LogoutAsync();
      } catch(Exception) {
      }
    }

    /// <summary>
    /// Guest in the authenticator flow cancels the request; with solsavia.dismissIfGuest it simply
    /// closes; otherwise Start opens MainActivity or closes.
    /// </summary>
    void OnGuestButtonClick(object sender, EventArgs e) {
      if(_accountAuthenticatorResponse != null) {
        _resultBundle = null;
        Finish();
      } else if(Intent.GetBooleanExtra("solsavia.dismissIfGuest", false)) {
        Finish();
      } else {
        Start();
      }
    }

    /// <summary>
    /// Hides the keyboard first; an empty user name or password then stops here without any
    /// message.
    /// </summary>
    async void OnLoginButtonClick(object sender, EventArgs e) {
      using(var inputMethodManager = InputMethodManager.FromContext(this)) {
        inputMethodManager.HideSoftInputFromWindow(_passwordField.WindowToken, HideSoftInputFlags.NotAlways);
      }

      if(string.IsNullOrEmpty(_userNameField.Text) || string.IsNullOrEmpty(_passwordField.Text)) {
        return;
      }

      await _workerFragment.LoginAsync(_userNameField.Text, _passwordField.Text);
    }

    void OnPasswordFieldEditorAction(object sender, TextView.EditorActionEventArgs e) {
      // The keyboard's Done key on the password field acts like the login button.
      if(e.ActionId == ImeAction.Done) {
        OnLoginButtonClick(_loginButton, EventArgs.Empty);
      }
    }

    void OnSecurityManagerUnauthenticated(object sender, EventArgs e) {
      // Unsubscribes itself so one sign-out is handled once, including when OnStart calls it
      // directly.
      SecurityManager.Unauthenticated -= OnSecurityManagerUnauthenticated;

      SetProgressBarVisibilityInternal(false);

      _userNameField.Text = null;
    }

    static void RemoveImeFlags(EditText editText, ImeFlags flags) {
      // Clears the given bits by ANDing with their complement.
      editText.ImeOptions &= ~(ImeAction)flags;
    }

    void SetProgressBarVisibilityInternal(bool visible) {
      // Invisible rather than Gone keeps the form's space while the bar shows. The guest button
      // follows the form only when not Gone, so on a non-launch screen it stays hidden.
      _loginLayout.Visibility = _loginButton.Visibility = visible ? ViewStates.Invisible : ViewStates.Visible;

      if(_guestButton.Visibility != ViewStates.Gone) {
        _guestButton.Visibility = _loginLayout.Visibility;
      }

      _progressBar.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
    }

    void ShowDialog(BaseDialogFragment dialog, string tag) {
      // Fragment transactions after state is saved can fail on Android, so the dialog is parked on
      // the worker and OnResume shows it.
      if(HasSavedInstanceState) {
        _workerFragment.SetPendingDialog(dialog, tag);
      } else {
        dialog.Show(SupportFragmentManager, tag);
      }
    }

    void Start() {
      if(_isLaunching) {
        // ClearTask with NewTask makes MainActivity the root of a fresh task, dropping this
        // screen.
        var intent = new Intent(this, typeof(MainActivity)).SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);

        StartActivity(intent);
      } else {
        Finish();
      }
    }

    /// <summary>
    /// Check-in status first, with errors swallowed, then the profile, whose result callback ends
    /// in Start.
    /// </summary>
    async Task StartAsMemberAsync() {
      await _workerFragment.LoadCheckInStatus();
      await _workerFragment.GetUserProfileAsync();
    }

    void OnAutoLoginTaskCompleted() {
      // After success the bar stays up because member start follows.
      if(!SecurityManager.User.Identity.IsAuthenticated) {
        SetProgressBarVisibilityInternal(false);
      }
    }

    void OnAutoLoginTaskError(Exception ex) {
      var dialog = new AlertDialogFragment().SetTitle(Resource.String.solsavia);

      if(ex is ServiceUnreachableException) {
        // Unreachable service: the message depends on IsConnected; Try again reruns auto-login,
        // Cancel signs out and shows the form. Any other error signs out after OK.
        dialog.SetMessage(IsConnected ? Resource.String.serviceNotReachable : Resource.String.networkNotAvailable).SetNegativeButton(Android.Resource.String.Cancel).SetPositiveButton(Resource.String.tryAgain).SetHandler(async delegate (object sender, DialogClickEventArgs e) {
          if(e.Which == (int)DialogButtonType.Positive) {
            await _workerFragment.AutoLoginAsync();
          } else {
            await LogoutAsync();

            SetProgressBarVisibilityInternal(false);
          }
        });
      } else {
        dialog.SetMessage(Resource.String.operationFailed).SetPositiveButton(Android.Resource.String.Ok).SetHandler(async delegate {
          await LogoutAsync();

          SetProgressBarVisibilityInternal(false);
        });
      }

      ShowDialog(dialog, AlertDialogTag);
    }

    async void OnAutoLoginTaskResult() {
      if(SecurityManager.User.Identity.IsAuthenticated) {
        await StartAsMemberAsync();
      } else {
        _passwordField.Text = null;
      }
    }

    void OnAutoLoginTaskStarting() {
      SetProgressBarVisibilityInternal(true);
    }

    /// <summary>
    /// Hides the bar even on success; OnUserProfileTaskStarting shows it again when member start
    /// begins.
    /// </summary>
    void OnLoginTaskCompleted() {
      SetProgressBarVisibilityInternal(false);
    }

    void OnLoginTaskError(Exception ex) {
      int messageRes = Resource.String.operationFailed;

      if(ex is ServiceUnreachableException) {
        messageRes = IsConnected ? Resource.String.serviceNotReachable : Resource.String.networkNotAvailable;
      }

      var dialog = new AlertDialogFragment().SetTitle(Resource.String.solsavia).SetMessage(messageRes).SetPositiveButton(Android.Resource.String.Ok);

      ShowDialog(dialog, AlertDialogTag);
    }

    async void OnLoginTaskResult(LoginResult? result) {
      // Success in the authenticator flow sets an empty result bundle, so Finish reports the
      // result instead of a cancel. Other results pick a title and message, for example
      // Unaffiliated shows invalidLogin with loginIsRequired, and the password is cleared.
      if(result == LoginResult.Success) {
        if(_accountAuthenticatorResponse == null) {
          await StartAsMemberAsync();
        } else {
          _resultBundle = new Bundle();
          Finish();
        }
      } else {
        var alertDialogFragment = new AlertDialogFragment().SetPositiveButton(Android.Resource.String.Ok);

        if(result == LoginResult.InvalidCredentials) {
          alertDialogFragment.SetTitle(Resource.String.invalidUserName);
        } else if(result == LoginResult.Unaffiliated) {
          alertDialogFragment.SetTitle(Resource.String.invalidLogin).SetMessage(Resource.String.loginIsRequired);
        } else {
          alertDialogFragment.SetTitle(Resource.String.solsavia).SetMessage(Resource.String.operationFailed);
        }

        ShowDialog(alertDialogFragment, AlertDialogTag);

        _passwordField.Text = null;
      }
    }

    void OnLoginTaskStarting() {
      SetProgressBarVisibilityInternal(true);
    }

    /// <summary>
    /// Does nothing, so the bar stays up while the profile is saved and Start runs, and after an
    /// error until a dialog button hides it.
    /// </summary>
    void OnUserProfileTaskCompleted() {
    }

    void OnUserProfileTaskError(Exception ex) {
      var dialog = new AlertDialogFragment().SetTitle(Resource.String.solsavia);

      if(ex is ServiceUnreachableException) {
        // Same choices as the auto-login error dialog, but Try again reloads only the profile.
        dialog.SetMessage(IsConnected ? Resource.String.serviceNotReachable : Resource.String.networkNotAvailable).SetNegativeButton(Android.Resource.String.Cancel).SetPositiveButton(Resource.String.tryAgain).SetHandler(async delegate (object sender, DialogClickEventArgs e) {
          if(e.Which == (int)DialogButtonType.Positive) {
            await _workerFragment.GetUserProfileAsync();
          } else {
            await LogoutAsync();

            SetProgressBarVisibilityInternal(false);
          }
        });
      } else {
        dialog.SetMessage(Resource.String.operationFailed).SetPositiveButton(Android.Resource.String.Ok).SetHandler(async delegate {
          await LogoutAsync();

          SetProgressBarVisibilityInternal(false);
        });
      }

      ShowDialog(dialog, AlertDialogTag);
    }

    void OnUserProfileTaskResult(UserProfile profile) {
      // Keeps the profile on the current user and writes it as JSON under profileKey in private
      // preferences; Apply saves asynchronously.
      SecurityManager.User.Profile = profile;

      var sharedPreferencesName = GetString(Resource.String.sharedPreferencesName);

      using(var sharedPreferences = GetSharedPreferences(sharedPreferencesName, FileCreationMode.Private)) {
        using(var sharedPreferencesEditor = sharedPreferences.Edit()) {
          var profileKey = GetString(Resource.String.profileKey);

          sharedPreferencesEditor.PutString(profileKey, JsonConvert.SerializeObject(profile)).Apply();
        }
      }

      Start();
    }

    void OnUserProfileTaskStarting() {
      SetProgressBarVisibilityInternal(true);
    }
  }
}
