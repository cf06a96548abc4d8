/*
 * Presents a dialog of per-hole options for one player's score entry: toggling a pickup and
 * clearing the score. Each option button builds a ScoreUpdatedEventArgs for the entry and hole and
 * passes it to the handler given through SetHandler. The constructor values are stored in
 * Arguments so OnCreateDialog can read them back, including after Android recreates the fragment.
 */
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Views;
using Android.Widget;
using System;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class PlayerHoleOptionsDialogFragment : BaseDialogFragment
    {
        #region Constructors

        /// <summary>
        /// Lets the framework recreate the fragment; its values then come only from the restored
        /// Arguments.
        /// </summary>
        public PlayerHoleOptionsDialogFragment()
        {
        }

        public PlayerHoleOptionsDialogFragment(int entryId, int holeNo, string playerName, bool isPickup)
        {
            Arguments = new Bundle();
            Arguments.PutInt("solsavia.entryId", entryId);
            Arguments.PutInt("solsavia.holeNo", holeNo);
            Arguments.PutString("solsavia.playerName", playerName);
            Arguments.PutBoolean("solsavia.isPickup", isPickup);
        }

        #endregion

        #region Overrides

        public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            _entryId = Arguments.GetInt("solsavia.entryId");
            _holeNo = Arguments.GetInt("solsavia.holeNo");
            _playerName = Arguments.GetString("solsavia.playerName");
            _isPickup = Arguments.GetBoolean("solsavia.isPickup");

            var contentView = View.Inflate(Context, Resource.Layout.scorecard_player_hole_options, null);

            _pickupButton = contentView.FindViewById<Button>(Resource.Id.pickupButton);
            // The label follows the current state: an entry already picked up offers the unpick
            // action.
            _pickupButton.Text = _isPickup ? GetString(Resource.String.scorecard_unpick_up) : GetString(Resource.String.scorecard_pickup);
            _pickupButton.Click += _pickupButton_Click;

            _clearScoreButton = contentView.FindViewById<Button>(Resource.Id.clearScoreButton);
            _clearScoreButton.Click += _clearScoreButton_Click;

            var title = GetString(Resource.String.scorecard_about_player, _playerName);

            // Cancel has a null listener, so it only dismisses; the option buttons sit in the
            // custom view, and these handlers do not dismiss the dialog themselves.
            return new AlertDialog.Builder(Context)
                .SetTitle(title)
                .SetNegativeButton(Android.Resource.String.Cancel, (EventHandler<DialogClickEventArgs>)null)
                .SetView(contentView)
                .Create();
        }

        #endregion

        #region Public API

        /// <summary>
        /// Returns this so it can be chained after construction. The handler lives only in a field,
        /// so a recreated fragment has none until this is called again, and both buttons then do
        /// nothing.
        /// </summary>
        public PlayerHoleOptionsDialogFragment SetHandler(System.Action<ScoreEntryPageAdapter.ScoreUpdatedEventArgs> handler)
        {
            _handler = handler;

            return this;
        }

        #region Event Handlers

        private void _pickupButton_Click(object sender, System.EventArgs e)
        {
            // Toggles the pickup: a picked-up entry sends a null score with pickup false,
            // otherwise a score of 0 with pickup true. Example: _isPickup false sends (entryId,
            // holeNo, 0, true).
            _handler?.Invoke(
                new ScoreEntryPageAdapter.ScoreUpdatedEventArgs(
                    _entryId,
                    _holeNo,
                    _isPickup ? (ushort?)null : (ushort)0,
                    !_isPickup));
        }

        private void _clearScoreButton_Click(object sender, System.EventArgs e)
        {
            // Always sends a null score with pickup false, so clearing also undoes a pickup.
            _handler?.Invoke(
                new ScoreEntryPageAdapter.ScoreUpdatedEventArgs(
                    _entryId,
                    _holeNo,
                    null,
                    false));
        }

        #endregion

        #endregion

        #region Fields

        private int _entryId;
        private int _holeNo;
        private string _playerName;

        private bool _isPickup;
        private Button _pickupButton;
        private Button _clearScoreButton;

        private System.Action<ScoreEntryPageAdapter.ScoreUpdatedEventArgs> _handler;

        #endregion
    }
}
