/*
 * Shows a two-section score submission list for one scorecard. Each section starts with a header
 * row. Section 0 then shows the player's adjusted gross score and a signature pad, and section 1
 * ends in an empty placeholder view. OnCreateViewHolder builds a holder for each view type, and
 * OnBindViewHolder fills it from the stored Scorecard and hooks up the signature pad. A tap on the
 * gross button goes through OnItemClick to ScoreButtonClicked. A finished stroke is saved as a
 * PNG, Base64-encoded and sent through SignatureUpdated, and clearing the pad sends that same
 * event with SignatureCleared set.
 */
using System;
using System.IO;
using System.Linq;
using Android.Views;
using Android.Graphics;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using SolsaVia.Core.Entities.Scorecards;
using Macaron.Widgets;
using Xamarin.Controls;
using SolsaVia.Utils;
using Console = System.Console;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class ScoreSubmitAdapter : SectionedAdapter
    {
        public class ItemClickedEventArgs: EventArgs
        {
            public ItemClickedEventArgs(int playerId)
            {
                PlayerId = playerId;
            }

            public int PlayerId { get; }
        }

        /// <summary>
        /// Carries either a new signature image or the fact that a pad was cleared; when cleared,
        /// ImageSignatureBase64 is null.
        /// </summary>
        public class SignatureUpdatedEventArgs
        {
            /// <summary>
            /// Set to -1 when the player has no id.
            /// </summary>
            public int MemberOrNonAffiliateId { get; set; }
            public bool SignatureCleared { get; set; }
            public string ImageSignatureBase64 { get; set; }
        }

        private Scorecard _scorecard;

        public ScoreSubmitAdapter(Scorecard scorecard)
        {
            _scorecard = scorecard;
        }

        /// <summary>
        /// A public delegate field, not an event, so callers can replace it by assignment as well
        /// as add handlers with +=.
        /// </summary>
        public EventHandler<ItemClickedEventArgs> ScoreButtonClicked;
        public event EventHandler<SignatureUpdatedEventArgs> SignatureUpdated;

        /// <summary>
        /// With two rows per section, the list always has four rows: header, player, header,
        /// placeholder.
        /// </summary>
        public override int SectionCount => 2;

        public override int GetItemCountInSection(int section)
        {
            return 2;
        }

        /// <summary>
        /// Row 0 of any section is a header; row 1 is the player row in section 0 and the
        /// placeholder in section 1.
        /// </summary>
        public override int GetItemViewType(int section, int positionInSection)
        {
            if (positionInSection == 0) return ViewType.HeaderItem;

            return section == 0 && positionInSection == 1 ? ViewType.PlayerItem : ViewType.PlayingPartnerItem;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var context = holder.ItemView.Context;
            // The base class turns the flat adapter position into a (positionInSection, section)
            // pair, which is deconstructed in that order here.
            var (positionInSection, section) = GetPositionInSection(position);
            var viewType = GetItemViewType(section, positionInSection);

            if (viewType == ViewType.PlayerItem)
            {
                var player = viewType == ViewType.PlayerItem ? _scorecard.Player : _scorecard.PlayingPartner;
                // Finds the player's score entry by matching ids.
                var score = _scorecard.Entries?.FirstOrDefault(e => e.MemberOrNonAffiliateId == player.MemberOrNonAffiliateId);

                var vh = (PlayerScoreViewHolder)holder;
                // The total adjusted gross for this entry's stage, with both optional filters
                // passed as null, becomes the button label.
                vh.GrossButton.Text = ScorecardUtils.GetTotalAdjustedGrossForPlayer(_scorecard, score.ScoreEntryStageId, null, null).ToString();
                vh.PlayerText.Text = context.GetString(Resource.String.Button_ScoreView_PlayerNameAndHandicap, score.PlayerName, score.CourseHandicap);
                // Each completed stroke renders the whole pad, not only the new stroke, so every
                // event carries the full current signature.
                vh.SignaturePadView.StrokeCompleted += async (s, e) =>
                {

                    // Renders the pad as a PNG with blue strokes on a light gray background.
                    using (var stream = await ((SignaturePadView)s).GetImageStreamAsync(SignatureImageFormat.Png, Color.Blue, Color.LightGray))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);

                            string b64 = System.Convert.ToBase64String(memoryStream.ToArray());

                            // A player with a null id is reported as -1; for example, an id of 42
                            // is sent as 42, and null is sent as -1.
                            OnSigatureStrokeCompleted(player.MemberOrNonAffiliateId ?? -1, b64);
                        }
                    }
                };

                // A cleared pad has no image, so null is passed as the Base64 string.
                vh.SignaturePadView.Cleared += (s, e) => { OnSignatureCleared(player.MemberOrNonAffiliateId ?? -1, null); };
                vh.SignaturePadView.CaptionText = context.GetString(Resource.String.SignArea_Header, score.PlayerName);
            }
            else if (viewType == ViewType.PlayingPartnerItem)
            {
                // The placeholder row has nothing to bind.
                var vh = (EmptyViewHolder)holder;
            }
            else
            {
                var vh = (HeaderViewHolder)holder;
                // Section 0 and section 1 each get their own header string.
                vh.HeaderText.Text = section == 0 ? context.GetString(Resource.String.ScorecardRead_Header_TopBar) : context.GetString(Resource.String.ScorecardInfo_Header_Player);
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var inflater = LayoutInflater.FromContext(parent.Context);
            
            // The holder keeps the scorecard player's id from when it is created, and it is the id
            // sent when the gross button is tapped.
            if (viewType == ViewType.PlayerItem) return new PlayerScoreViewHolder(inflater.Inflate(Resource.Layout.ScoreSubmitView, parent, false), _scorecard.Player.MemberOrNonAffiliateId ?? -1, OnItemClick);
            else if (viewType == ViewType.PlayingPartnerItem) return new EmptyViewHolder(new View(parent.Context));
            else return new HeaderViewHolder(inflater.Inflate(Resource.Layout.SectionView_HeaderTitle, parent, false));
        }

        private void OnItemClick(int playerId)
        {
            ScoreButtonClicked?.Invoke(this, new ItemClickedEventArgs(playerId));
        }

        /// <summary>
        /// Sends a new signature: SignatureCleared is false and the image is the Base64-encoded
        /// PNG.
        /// </summary>
        private void OnSigatureStrokeCompleted(int id, string imageBase64)
        {
            SignatureUpdated?.Invoke(this, new SignatureUpdatedEventArgs()
            {
                MemberOrNonAffiliateId = id,
                SignatureCleared = false,
                ImageSignatureBase64 = imageBase64
            });
        }

        private void OnSignatureCleared(int id, string imageBase64)
        {
            SignatureUpdated?.Invoke(this, new SignatureUpdatedEventArgs()
            {
                MemberOrNonAffiliateId = id,
                SignatureCleared = true,
                ImageSignatureBase64 = imageBase64
            });
        }

        // RecyclerView implementation

        private class PlayerScoreViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Finds the label, the button and the signature pad in the inflated layout. The click
            /// handler reads MemberOrNonAffiliateId when the tap happens, so changing that property
            /// later changes the id that is sent.
            /// </summary>
            public PlayerScoreViewHolder(View itemView, int memberOrNonAffiliateId, Action<int> scoreButtonClickHandler) : base(itemView)
            {
                MemberOrNonAffiliateId = memberOrNonAffiliateId;
                PlayerText = itemView.FindViewById<TextView>(Resource.Id.ScoreSubmitView_ButtonLabel);
                GrossButton = itemView.FindViewById<Button>(Resource.Id.ScoreSubmitView_Score);
                GrossButton.Click += (s, e) => { scoreButtonClickHandler(MemberOrNonAffiliateId); };
                SignaturePadView = itemView.FindViewById<SignaturePadView>(Resource.Id.ScoreSubmitView_SignaturePad);
            }
            public int MemberOrNonAffiliateId { get; set; }
            public TextView PlayerText { get; set; }
            public Button GrossButton { get; set; }
            public SignaturePadView SignaturePadView { get; set; }
        }

        private class EmptyViewHolder : RecyclerView.ViewHolder
        {
            public EmptyViewHolder(View itemView) : base(itemView)
            {
            }
        }
        
        /// <summary>
        /// These values are shared by GetItemViewType, OnCreateViewHolder and OnBindViewHolder, so
        /// all three must use the same set.
        /// </summary>
        internal static class ViewType
        {
            internal const int HeaderItem = 0;
            internal const int PlayerItem = 1;
            internal const int PlayingPartnerItem = 2;
        }
    }
}
