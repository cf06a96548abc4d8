// Replacement of the Macaron library for running the app without Android.
using System;
using System.Collections.Generic;
using AndroidX.RecyclerView.Widget;

namespace Macaron.Widgets
{
    // A RecyclerView adapter with one selected item, or with several, each selected or deselected in turn.
    public abstract class SelectableAdapter : RecyclerView.Adapter
    {
        readonly List<int> _selectedPositions = new List<int>();

        public event EventHandler<SelectedPositionChangedEventArgs> SelectedPositionChanged;

        public bool MultipleSelection { get; set; }

        protected IList<int> SelectedPositions => _selectedPositions;

        public void ClearSelection()
        {
            _selectedPositions.Clear();
            NotifyDataSetChanged();
            SelectedPositionChanged?.Invoke(this, new SelectedPositionChangedEventArgs(_selectedPositions.AsReadOnly()));
        }

        public void SelectItem(int position)
        {
            if (position >= 0 && position < ItemCount)
            {
                OnItemSelected(position);
            }
        }

        protected virtual void OnItemSelected(int position)
        {
            var previous = _selectedPositions.ToArray();

            if (!MultipleSelection)
            {
                _selectedPositions.Clear();
                _selectedPositions.Add(position);
            }
            else if (!_selectedPositions.Remove(position))
            {
                _selectedPositions.Add(position);
            }

            foreach (var p in previous)
            {
                if (p != position)
                {
                    NotifyItemChanged(p);
                }
            }

            NotifyItemChanged(position);
            SelectedPositionChanged?.Invoke(this, new SelectedPositionChangedEventArgs(_selectedPositions.AsReadOnly()));
        }

        public class SelectedPositionChangedEventArgs : EventArgs
        {
            public SelectedPositionChangedEventArgs(IList<int> selectedPositions)
            {
                SelectedPositions = selectedPositions;
            }

            public IList<int> SelectedPositions { get; }
        }
    }
}
