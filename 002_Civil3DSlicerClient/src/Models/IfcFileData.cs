using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// An IFC file in the manager list, with its class filter and drawing style.
    /// </summary>
    public class IfcFileData : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The IFC classes to project, compared without regard to case. Empty means all classes.
        /// </summary>
        public ISet<string> SelectedClasses { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The number of classes the last filter was chosen from.
        /// </summary>
        public int TotalClassCount { get; private set; }

        /// <summary>
        /// "All classes" when no filter is set, otherwise e.g. "2 of 5 classes".
        /// </summary>
        public string ClassFilterSummary =>
            SelectedClasses.Count == 0 ? "All classes" : $"{SelectedClasses.Count} of {TotalClassCount} classes";

        public string TargetLayer { get; set; } = "IFC_PROJECTION";

        /// <summary>
        /// AutoCAD colour index used for the projected geometry.
        /// </summary>
        public int SectionColor { get; set; } = 1;

        /// <summary>
        /// Profiles are drawn in the section colour; there is no separate profile colour.
        /// </summary>
        public int EffectiveProfileColor => SectionColor;

        /// <summary>
        /// AutoCAD lineweight in hundredths of a millimetre; -1 is ByLayer.
        /// </summary>
        public int LineWeight { get; set; } = -1;

        /// <summary>
        /// Replaces the class filter with <paramref name="selected"/> (empty = all classes) and
        /// stores the class total it was chosen from.
        /// </summary>
        public void ApplyClassFilter(IEnumerable<string> selected, int total)
        {
            SelectedClasses = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            TotalClassCount = total;
            OnPropertyChanged(nameof(SelectedClasses));
            OnPropertyChanged(nameof(ClassFilterSummary));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
