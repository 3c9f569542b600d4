/*
 * One row of a band-to-surface mapping, holding the band's name and type, the surface picked for
 * each of its two profile slots and the surface names offered for them. The two picks are
 * nullable, so a slot can stay unassigned.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BatchAlignmentProfileTools.Core;
using System.Collections.ObjectModel;

namespace BatchAlignmentProfileTools.Models
{
    public class BandMappingItem : ViewModelBase
    {
        private string? _selectedProfile1Surface;
        private string? _selectedProfile2Surface;
        private string _bandName = string.Empty;
        private string _bandType = string.Empty;

        public string BandName
        {
            get => _bandName;
            set => SetProperty(ref _bandName, value);
        }
        public string BandType
        {
            get => _bandType;
            set => SetProperty(ref _bandType, value);
        }

        public string? SelectedProfile1Surface
        {
            get => _selectedProfile1Surface;
            set => SetProperty(ref _selectedProfile1Surface, value);
        }
        public string? SelectedProfile2Surface
        {
            get => _selectedProfile2Surface;
            set => SetProperty(ref _selectedProfile2Surface, value);
        }

        /// <summary>
        /// Only the getter is public, so the collection instance stays fixed and callers fill or
        /// clear it in place.
        /// </summary>
        public ObservableCollection<string> AvailableSurfaces { get; } = new ObservableCollection<string>();
    }
}
