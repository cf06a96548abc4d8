// Replacement of the Macaron library for running the app without Android.
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Macaron.Widgets
{
    // A RecyclerView adapter whose items are grouped in sections; a position is global, or (positionInSection, section).
    public abstract class SectionedAdapter : RecyclerView.Adapter
    {
        public abstract int SectionCount { get; }

        public override int ItemCount
        {
            get
            {
                var count = 0;

                for (var section = 0; section < SectionCount; section++)
                {
                    count += GetItemCountInSection(section);
                }

                return count;
            }
        }

        public abstract int GetItemCountInSection(int section);

        public abstract int GetItemViewType(int section, int positionInSection);

        public override int GetItemViewType(int position)
        {
            var (positionInSection, section) = GetPositionInSection(position);

            return GetItemViewType(section, positionInSection);
        }

        public int GetGlobalPosition(int section, int positionInSection)
        {
            var position = positionInSection;

            for (var i = 0; i < section; i++)
            {
                position += GetItemCountInSection(i);
            }

            return position;
        }

        public (int positionInSection, int section) GetPositionInSection(int position)
        {
            var sectionCount = SectionCount;

            for (var section = 0; section < sectionCount; section++)
            {
                var count = GetItemCountInSection(section);

                if (position < count)
                {
                    return (position, section);
                }

                position -= count;
            }

            return (-1, -1);
        }

        public int GetSection(int position)
        {
            return GetPositionInSection(position).section;
        }

        public void NotifySectionChanged(int section)
        {
            NotifyItemRangeChanged(GetGlobalPosition(section, 0), GetItemCountInSection(section));
        }

        // A section header whose item view is the header's TextView.
        public class HeaderViewHolder : RecyclerView.ViewHolder
        {
            public HeaderViewHolder(View itemView) : base(itemView)
            {
                HeaderText = (TextView)itemView;
            }

            public TextView HeaderText { get; }
        }
    }
}
