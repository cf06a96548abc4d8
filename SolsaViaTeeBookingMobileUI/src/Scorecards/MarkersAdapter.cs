/*
 * Binds a list of course markers to RecyclerView rows and reports a tap as a MarkerSelected event
 * carrying the tapped record. SetResults swaps in a whole new list and redraws every row; each
 * row's click is wired once when its holder is created and looks up the marker by the holder's
 * position at click time.
 */
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;
using SolsaVia.Core.Entities;
using SolsaVia.Core.Entities.Scorecards;
using SolsaVia.Utils;
using System;
using System.Collections.Generic;
using Android.Views.InputMethods;
using static Android.Views.View;

namespace SolsaVia.TeeBooking.Mobile.UI.Scorecards
{
    public class MarkersAdapter : RecyclerView.Adapter
    {
        #region Fields

        private IList<GetMarkersResponse.MarkerRec> _markers;

        #endregion

        #region Events

        public event EventHandler<MarkerSelectedEventArgs> MarkerSelected;

        #endregion

        #region Event Handlers

        private void OnItemClicked(int position)
        {
            // AdapterPosition is negative when the holder has no current position, such as during
            // a pending layout update, so such clicks are dropped.
            if (position < 0)
            {
                return;
            }

            var marker = _markers[position];

            MarkerSelected?.Invoke(this,
                new MarkerSelectedEventArgs
                {
                    Marker = marker
                });
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Replaces the list rather than merging into it; null is allowed and leaves the adapter
        /// empty. The whole set is notified because no per-item change is tracked.
        /// </summary>
        public void SetResults(IList<GetMarkersResponse.MarkerRec> markers)
        {
            _markers = markers;

            NotifyDataSetChanged();
        }

        #endregion

        #region RecyclerView.Adapter

        public override int ItemCount
        {
            // Zero for a null list, so no row is bound before results arrive.
            get { return _markers?.Count ?? 0; }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var itemHolder = (ItemViewHolder)holder;
            var context = itemHolder.ItemView.Context;

            var marker = _markers[position];

            itemHolder.MarkerText.Text = marker.Name;
            itemHolder.HandicapLabelText.Text = context.GetString(Resource.String.scorecard_handicapLabel);
            // The rating values are substituted into placeholders in the format resources; the
            // slope rating is passed as text.
            itemHolder.CourseRatingText.Text = context.GetString(Resource.String.scorecard_courseRatingLabel, marker.CourseRating);
            itemHolder.SlopeRatingText.Text = context.GetString(Resource.String.scorecard_slopeRatingLabel, marker.SlopeRating.ToString());
            itemHolder.ParText.Text = context.GetString(Resource.String.scorecard_total_parLabel, marker.TotalPar);
            itemHolder.PlayingHandicapText.Text = ScorecardUtils.GetPlayingHandicapText(marker.PlayerCourseHandicap);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var layoutInflater = LayoutInflater.FromContext(parent.Context);
            // attachToRoot is false because the RecyclerView attaches the row itself; the parent
            // is still passed so its layout params are resolved.
            var layout = layoutInflater.Inflate(Resource.Layout.scorecard_marker_list_item, parent, false);
            return new ItemViewHolder(layout, OnItemClicked);
        }

        #endregion

        #region Classes

        public class MarkerSelectedEventArgs
        {
            #region Public Mutable Properties

            public GetMarkersResponse.MarkerRec Marker { get; set; }

            #endregion
        }

        private class ItemViewHolder : RecyclerView.ViewHolder
        {
            public ItemViewHolder(View itemView, Action<int> itemClickHandler) : base(itemView)
            {
                // The position is read when the click happens, not when the holder is created,
                // since one holder is reused for many positions.
                itemView.Click += (sender, e) => itemClickHandler(AdapterPosition);

                // Each view is looked up once per holder and reused on every bind.
                MarkerText = itemView.FindViewById<TextView>(Resource.Id.markerText);
                HandicapLabelText = itemView.FindViewById<TextView>(Resource.Id.handicapLabelText);
                CourseRatingText = itemView.FindViewById<TextView>(Resource.Id.courseRatingText);
                SlopeRatingText = itemView.FindViewById<TextView>(Resource.Id.slopeRatingText);
                ParText = itemView.FindViewById<TextView>(Resource.Id.parText);
                PlayingHandicapText = itemView.FindViewById<TextView>(Resource.Id.playingHandicapText);
            }

            #region Public Properties

            public TextView MarkerText { get; }

            public TextView HandicapLabelText { get; }

            public TextView CourseRatingText { get; }

            public TextView SlopeRatingText { get; }

            public TextView ParText { get; }

            public TextView PlayingHandicapText { get; }

            #endregion
        }

        #endregion
    }
}
