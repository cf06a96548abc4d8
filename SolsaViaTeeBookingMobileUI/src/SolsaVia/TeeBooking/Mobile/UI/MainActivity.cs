/*
 * Keeps one fragment per bottom navigation tab in the content container. A tab's fragment is added
 * the first time the tab is selected and is afterwards only hidden or shown, so each tab keeps its
 * fragment. The selected tab id is saved with the instance state and chosen again on re-creation.
 * A local broadcast receiver, registered in OnCreate and unregistered in OnDestroy, routes
 * navigation broadcasts to OnNavigate. Signing out from the options menu opens the login screen in
 * a new task before the logout call completes.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.LocalBroadcastManager.Content;
using Google.Android.Material.BottomNavigation;
using SolsaVia.TeeBooking.Mobile.UI.Bookings;
using SolsaVia.TeeBooking.Mobile.UI.Login;
using SolsaVia.TeeBooking.Mobile.UI.Notifications;
using SolsaVia.TeeBooking.Mobile.Utils;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace SolsaVia.TeeBooking.Mobile.UI
{
    // The home screen: each bottom navigation item shows its fragment as a tab. A broadcast of a tab's action selects
    // the tab and leaves its message on this activity's Intent for the tab to show.
    public class MainActivity : BaseActivity
    {
        // Bottom navigation item, the fragment it shows and the broadcast action that selects it.
        static readonly List<(int ItemId, Type Fragment, string Action)> Tabs = new List<(int, Type, string)>
        {
            (Resource.Id.bookingsTab, typeof(BookingsFragment), IntentConstants.NavigateToBookings),
            (Resource.Id.clubsTab, typeof(Clubs.ClubsFragment), IntentConstants.NavigateToClubs),
            (Resource.Id.navigation_messages, typeof(NotificationsFragment), null),
        };

        const string SelectedTabKey = "solsavia.selectedTab";

        BottomNavigationView _bottomNavigation;
        NavigationReceiver _navigationReceiver;
        /// <summary>
        /// Stays 0 until the first ShowTab; ShowTab does nothing for the id already selected.
        /// </summary>
        int _selectedItemId;

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_main, menu);
            // Sign-out is offered only to a signed-in user.
            menu.FindItem(Resource.Id.signOutAction).SetVisible(SecurityManager.User.Identity.IsAuthenticated);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Resource.Id.signOutAction)
            {
                return base.OnOptionsItemSelected(item);
            }

            SignOut();
            return true;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_main);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SetTitle(Resource.String.app_name);

            _bottomNavigation = FindViewById<BottomNavigationView>(Resource.Id.bottomNavigation);
            _bottomNavigation.InflateMenu(Resource.Menu.menu_navigation);
            _bottomNavigation.NavigationItemSelected += (sender, e) => ShowTab(e.Item.ItemId);

            _navigationReceiver = new NavigationReceiver(this);

            // Only the bookings and clubs actions are received; the messages tab has no action and
            // is reached only from the navigation bar.
            var filter = new IntentFilter(IntentConstants.NavigateToBookings);
            filter.AddAction(IntentConstants.NavigateToClubs);
            LocalBroadcastManager.GetInstance(this).RegisterReceiver(_navigationReceiver, filter);

            if (Tabs.Count > 0)
            {
                // A guest starts on the clubs tab; a re-created activity on the tab it showed.
                ShowTab(savedInstanceState?.GetInt(SelectedTabKey) ?? (SecurityManager.User.Identity.IsAuthenticated ? Tabs[0].ItemId : Resource.Id.clubsTab));
            }
        }

        protected override void OnDestroy()
        {
            LocalBroadcastManager.GetInstance(this).UnregisterReceiver(_navigationReceiver);

            base.OnDestroy();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutInt(SelectedTabKey, _selectedItemId);
        }

        void OnNavigate(Intent intent)
        {
            if (intent.HasExtra(IntentConstants.Message))
            {
                // Copied to this activity's Intent even when the tab is already selected and
                // ShowTab changes nothing; a later message replaces an earlier one.
                Intent.PutExtra(IntentConstants.Message, intent.GetIntExtra(IntentConstants.Message, 0));
            }

            foreach (var tab in Tabs)
            {
                if (tab.Action == intent.Action)
                {
                    ShowTab(tab.ItemId);
                }
            }
        }

        void ShowTab(int itemId)
        {
            if (itemId == _selectedItemId)
            {
                return;
            }

            // Stored before SelectedItemId is set, since setting it can raise
            // NavigationItemSelected again; the early return then stops a second transaction.
            _selectedItemId = itemId;
            _bottomNavigation.SelectedItemId = itemId;

            var transaction = SupportFragmentManager.BeginTransaction();

            foreach (var tab in Tabs)
            {
                // Fragments are found by their type's full name, which is the tag they are added
                // with below.
                var fragment = SupportFragmentManager.FindFragmentByTag(tab.Fragment.FullName);

                // One transaction hides every other tab's fragment and adds or shows the selected
                // one. With bookings shown, choosing clubs for the first time hides bookings, adds
                // a new ClubsFragment and skips notifications, which has no fragment yet.
                if (tab.ItemId != itemId)
                {
                    if (fragment != null)
                    {
                        transaction.Hide(fragment);
                    }
                }
                else if (fragment == null)
                {
                    transaction.Add(Resource.Id.content, (Fragment)Activator.CreateInstance(tab.Fragment), tab.Fragment.FullName);
                }
                else
                {
                    transaction.Show(fragment);
                }
            }

            transaction.Commit();
        }

        async void SignOut()
        {
            SecurityManager.NotifyLoggingOut();

            // ClearTask with NewTask starts the login screen in a fresh task, so this activity is
            // not left behind it.
            var intent = new Intent(this, typeof(LoginActivity)).PutExtra(IntentConstants.Logout, true).SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);

            StartActivity(intent);

            try
            {
                // Awaited only after the login screen has started; an exception from it goes no
                // further.
                await SecurityManager.LogoutAsync();
            }
            catch (Exception)
            {
            }
        }

        class NavigationReceiver : BroadcastReceiver
        {
            readonly MainActivity _activity;

            public NavigationReceiver(MainActivity activity)
            {
                _activity = activity;
            }

            public override void OnReceive(Context context, Intent intent) => _activity.OnNavigate(intent);
        }
    }
}
