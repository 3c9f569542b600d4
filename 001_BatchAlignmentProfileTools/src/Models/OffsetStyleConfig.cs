/*
 * Settings for one offset line: its distance, side label, layer and colour. The colour is picked
 * from a fixed shared list of eight entries, and every scalar setter goes through the base class's
 * SetProperty helper.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BatchAlignmentProfileTools.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatchAlignmentProfileTools.Models
{
    public class OffsetStyleConfig : ViewModelBase
    {
        private double _offsetDistance;
        private string _sideLabel = string.Empty;
        private string _layer = string.Empty;
        /// <summary>
        /// This instance field can read the static list because static fields are set up before any
        /// instance exists. Last() is the ByLayer entry with index 256, so a new config starts as
        /// ByLayer.
        /// </summary>
        private AcadColor _selectedColor = _standardColors.Last();

        /// <summary>
        /// One list is shared by every instance. Indexes 1 to 7 are the named colours and 256 is
        /// ByLayer. White and ByLayer share the same brush string, so they look the same when drawn
        /// from HexBrush.
        /// </summary>
        private static readonly IReadOnlyList<AcadColor> _standardColors = new List<AcadColor>
        {
            new AcadColor { Name = "Red", Index = 1, HexBrush = "#FF0000" },
            new AcadColor { Name = "Yellow", Index = 2, HexBrush = "#FFFF00" },
            new AcadColor { Name = "Green", Index = 3, HexBrush = "#00FF00" },
            new AcadColor { Name = "Cyan", Index = 4, HexBrush = "#00FFFF" },
            new AcadColor { Name = "Blue", Index = 5, HexBrush = "#0000FF" },
            new AcadColor { Name = "Magenta", Index = 6, HexBrush = "#FF00FF" },
            new AcadColor { Name = "White", Index = 7, HexBrush = "#FFFFFF" },
            new AcadColor { Name = "ByLayer", Index = 256, HexBrush = "#FFFFFF" }
        };

        /// <summary>
        /// Returns the shared static list itself rather than a copy, so every config offers the
        /// same item instances.
        /// </summary>
        public IReadOnlyList<AcadColor> AvailableColors => _standardColors;

        public double OffsetDistance
        {
            get => _offsetDistance;
            set => SetProperty(ref _offsetDistance, value);
        }
        public string SideLabel
        {
            get => _sideLabel;
            set => SetProperty(ref _sideLabel, value);
        }
        public string Layer
        {
            get => _layer;
            set => SetProperty(ref _layer, value);
        }

        public AcadColor SelectedColor
        {
            get => _selectedColor;
            set
            {
                SetProperty(ref _selectedColor, value);
            }
        }
    }
}
