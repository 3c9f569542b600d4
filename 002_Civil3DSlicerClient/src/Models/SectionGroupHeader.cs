using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// The group key of the section-view grid: one sample line group and its rows. Its tri-state
    /// tick follows the rows' ticks.
    /// </summary>
    public class SectionGroupHeader : INotifyPropertyChanged
    {
        private readonly List<SectionViewRow> _rows = new List<SectionViewRow>();
        private bool _isExpanded;

        public SectionGroupHeader(string name, string alignmentName, string groupHandle)
        {
            Name = name;
            AlignmentName = alignmentName;
            GroupHandle = groupHandle;
        }

        public string Name { get; }

        public string AlignmentName { get; }

        public string GroupHandle { get; }

        public IReadOnlyList<SectionViewRow> Rows => _rows;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True when every row is ticked, false when none is (or there are no rows), null when
        /// mixed.
        /// </summary>
        public bool? IsChecked
        {
            get
            {
                int ticked = _rows.Count(r => r.IsChecked);
                if (ticked == 0) return false;
                if (ticked == _rows.Count) return true;
                return null;
            }
        }

        /// <summary>
        /// Adds a row under this header and follows its tick.
        /// </summary>
        public void Add(SectionViewRow row)
        {
            row.Group = this;
            _rows.Add(row);
            row.PropertyChanged += OnRowPropertyChanged;
            OnPropertyChanged(nameof(IsChecked));
        }

        /// <summary>
        /// Unticks every row when all are ticked; otherwise ticks them all.
        /// </summary>
        public void ToggleAll()
        {
            bool value = IsChecked != true;
            foreach (var row in _rows)
                row.IsChecked = value;
        }

        /// <summary>
        /// The header text, e.g. "Group 1 (Alignment - (1))".
        /// </summary>
        public override string ToString() => $"{Name} ({AlignmentName})";

        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SectionViewRow.IsChecked))
                OnPropertyChanged(nameof(IsChecked));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
