/*
 * Holds one surface's row of choices: its drawing ObjectId, a sampled flag, name, chosen profile
 * style and label set, and offsets text, each stored through the base class's SetProperty, plus
 * the style and label-set lists offered for choice.
 */
using System.Collections.ObjectModel;
using BatchAlignmentProfileTools.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace BatchAlignmentProfileTools.Models;

public class SurfaceItem : ViewModelBase
{
    public ObjectId Id { get; set; }
    
    private bool _isSampled;
    public bool IsSampled
    {
        get => _isSampled;
        set => SetProperty(ref _isSampled, value);
    }
    
    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }
    
    /// <summary>
    /// Null means no style is chosen yet; nothing here checks that the value is one of
    /// AvailableProfileStyles.
    /// </summary>
    private string? _selectedProfileStyle;
    public string? SelectedProfileStyle
    {
        get => _selectedProfileStyle;
        set => SetProperty(ref _selectedProfileStyle, value);
    }
    
    private string? _selectedLabelSet;
    public string? SelectedLabelSet
    {
        get => _selectedLabelSet;
        set => SetProperty(ref _selectedLabelSet, value);
    }
    
    /// <summary>
    /// Offsets stay as raw text, empty by default, and are not parsed or checked here.
    /// </summary>
    private string _sampleOffsets = string.Empty;
    public string SampleOffsets
    {
        get => _sampleOffsets;
        set => SetProperty(ref _sampleOffsets, value);
    }
    
    /// <summary>
    /// These lists are get-only and created once per item, so they are filled or cleared in place
    /// and any binding keeps the same instance.
    /// </summary>
    public ObservableCollection<string> AvailableProfileStyles { get; } = new ObservableCollection<string>();
    public ObservableCollection<string> AvailableLabelSets { get; } = new ObservableCollection<string>();
}
