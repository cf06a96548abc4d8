/*
 * Binds each text to a radio button row, checked when SelectableAdapter's SelectedPositions holds
 * that position. A click passes the row's current position to SelectItem.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Macaron.Widgets;

namespace SolsaVia.TeeBooking.Mobile.UI.Adapters
{
    // A list of texts of which one can be selected.
    public class StringSelectableAdapter : SelectableAdapter
    {
        private readonly IList<string> _items;

        public StringSelectableAdapter(IList<string> items)
        {
            _items = items;
        }

        public override int ItemCount => _items.Count;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // The item layout's root must be a RadioButton, or this cast throws.
            var itemView = (RadioButton)holder.ItemView;

            itemView.Text = _items[position];
            itemView.Checked = SelectedPositions.Contains(position);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var view = LayoutInflater.FromContext(parent.Context).Inflate(Resource.Layout.item_selectable_string, parent, false);
            var holder = new StringViewHolder(view);

            // The position is read at click time, not creation time, because holders are reused
            // for other rows.
            view.Click += (sender, e) => SelectItem(holder.AdapterPosition);
            return holder;
        }

        private class StringViewHolder : RecyclerView.ViewHolder
        {
            public StringViewHolder(View itemView) : base(itemView)
            {
            }
        }
    }
}
