using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// An IFC file in the manager list, with its class filter and drawing style.
    /// </summary>
    public class IfcFileData : INotifyPropertyChanged
    {
        private bool _isSelected;
        private ISet<string> _selectedClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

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
        /// The setter copies the values into a new case-insensitive set, so a deserialized list
        /// keeps that behaviour.
        /// </summary>
        public ISet<string> SelectedClasses
        {
            get => _selectedClasses;
            set
            {
                _selectedClasses = ToClassSet(value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(ClassFilterSummary));
            }
        }

        /// <summary>
        /// The number of classes the last filter was chosen from.
        /// </summary>
        public int TotalClassCount { get; set; }

        /// <summary>
        /// "All classes" when no filter is set, otherwise e.g. "2 of 5 classes".
        /// </summary>
        public string ClassFilterSummary
        {
            get
            {
                int count = _selectedClasses.Count;
                if (count == 0) return "All classes";
                if (TotalClassCount > 0) return $"{count} of {TotalClassCount} classes";
                return count == 1 ? "1 class" : $"{count} classes";
            }
        }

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
            _selectedClasses = ToClassSet(selected);
            TotalClassCount = total;
            OnPropertyChanged(nameof(SelectedClasses));
            OnPropertyChanged(nameof(ClassFilterSummary));
        }

        // Blank names are dropped so they cannot turn "all classes" into a filter that matches
        // nothing.
        private static ISet<string> ToClassSet(IEnumerable<string> classes)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (classes != null)
                set.UnionWith(classes.Where(c => !string.IsNullOrWhiteSpace(c)));
            return set;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
