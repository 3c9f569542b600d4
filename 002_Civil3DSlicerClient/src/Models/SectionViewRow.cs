using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// One section view in the projection panel's grid, with the group and sample line it
    /// belongs to.
    /// </summary>
    public class SectionViewRow : INotifyPropertyChanged
    {
        private bool _isChecked;

        public SectionViewRow(
            string groupName,
            string alignmentName,
            string groupHandle,
            string sampleLineName,
            double station,
            string sectionViewName,
            string sectionViewHandle)
        {
            GroupName = groupName;
            AlignmentName = alignmentName;
            GroupHandle = groupHandle;
            SampleLineName = sampleLineName;
            Station = station;
            Name = sectionViewName;
            SectionViewHandle = sectionViewHandle;
        }

        public string GroupName { get; }

        public string AlignmentName { get; }

        public string GroupHandle { get; }

        public string SampleLineName { get; }

        public double Station { get; }

        /// <summary>
        /// The section view's name, shown in the grid.
        /// </summary>
        public string Name { get; }

        public string SectionViewHandle { get; }

        /// <summary>
        /// The header this row is grouped under. Set by <see cref="SectionGroupHeader.Add"/>.
        /// </summary>
        public SectionGroupHeader Group { get; internal set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
