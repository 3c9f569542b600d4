using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// A profile view found in the drawing, with its parent alignment.
    /// </summary>
    public class AlignmentProfileData : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string ProfileViewName { get; set; }

        public string AlignmentName { get; set; }

        public string AlignmentHandle { get; set; }

        /// <summary>
        /// The profile view's own handle.
        /// </summary>
        public string ObjectIdHandle { get; set; }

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

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
