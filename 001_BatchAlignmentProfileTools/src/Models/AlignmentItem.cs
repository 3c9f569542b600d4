/*
 * A selectable alignment entry for a list, holding its object id, name and length, with the name,
 * length and selection flag set through the base class's SetProperty helper.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BatchAlignmentProfileTools.Core;

namespace BatchAlignmentProfileTools.Models
{
    public class AlignmentItem : ViewModelBase
    {
        private bool _isSelected;
        private string _name = string.Empty;
        private double _length;

        public ObjectId Id { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        public double Length
        {
            get => _length;
            set => SetProperty(ref _length, value);
        }
    }
}
