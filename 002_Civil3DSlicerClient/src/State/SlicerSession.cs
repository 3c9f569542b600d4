/*
 * Holds the slicer's per-user options and IFC file list as one lazily created shared instance. It
 * reads them from a JSON file under the roaming application data folder when first built, and
 * writes them back only when SaveSettings is called. Property setters raise PropertyChanged only
 * on a real change. Load writes the backing fields directly, so loading raises no PropertyChanged.
 * SaveSettings copies each IfcFileData into a private entry, and Load rebuilds IfcFileData objects
 * from those entries, passing the saved class selection through ApplyClassFilter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Civil3DSlicer.Client.Models;

namespace Civil3DSlicer.Client.State
{
    /// <summary>
    /// Per-user slicer state shared by the IFC manager and projection panels: the IFC file list
    /// and the drafting options. Loaded from and saved to a JSON settings file.
    /// </summary>
    public class SlicerSession : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory alone is thread-safe by default, so concurrent first
        /// accesses build a single session and read the settings file once.
        /// </summary>
        private static readonly Lazy<SlicerSession> _instance =
            new Lazy<SlicerSession>(() => new SlicerSession(GetDefaultSettingsPath()));

        /// <summary>
        /// Used only for writing; Load reads with default options, which match the PascalCase names
        /// written here. No enum converter is set, so the three enum options are stored as numbers,
        /// and the meaning of a saved file follows the enums' member order.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly string _settingsPath;
        private DraftingMode _draftingMode;
        private double _tessellationStep;
        private OverlapCleanupLevel _overlapCleanupLevel;

        /// <summary>
        /// The shared session, loaded from the user's settings file on first use.
        /// </summary>
        public static SlicerSession Instance => _instance.Value;

        /// <summary>
        /// Loads the session from <paramref name="settingsPath"/>. A missing or unreadable file
        /// leaves the defaults.
        /// </summary>
        internal SlicerSession(string settingsPath)
        {
            _settingsPath = settingsPath;
            Load();
        }

        /// <summary>
        /// The initializer runs before the constructor body, so the collection exists when Load
        /// fills it; being get-only, it is never replaced, so bindings to it stay valid after
        /// loading.
        /// </summary>
        public ObservableCollection<IfcFileData> IfcFiles { get; } = new ObservableCollection<IfcFileData>();

        public DraftingMode DraftingMode
        {
            get => _draftingMode;
            set
            {
                if (_draftingMode == value) return;
                _draftingMode = value;
                OnPropertyChanged();
            }
        }

        public double TessellationStep
        {
            get => _tessellationStep;
            set
            {
                // Equals, unlike ==, treats NaN as equal to NaN, so re-setting NaN raises nothing.
                if (_tessellationStep.Equals(value)) return;
                _tessellationStep = value;
                OnPropertyChanged();
            }
        }

        public OverlapCleanupLevel OverlapCleanupLevel
        {
            get => _overlapCleanupLevel;
            set
            {
                if (_overlapCleanupLevel == value) return;
                _overlapCleanupLevel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes the options and the IFC file list to the settings file, creating its folder.
        /// Failures are thrown to the caller.
        /// </summary>
        public void SaveSettings()
        {
            // SelectedClasses is copied with ToList, so the settings object holds each file's
            // selection as it stood at save time.
            var settings = new SettingsFile
            {
                DraftingMode = DraftingMode,
                TessellationStep = TessellationStep,
                OverlapCleanupLevel = OverlapCleanupLevel,
                IfcFiles = IfcFiles.Select(f => new IfcFileEntry
                {
                    FilePath = f.FilePath,
                    FileName = f.FileName,
                    IsSelected = f.IsSelected,
                    SelectedClasses = f.SelectedClasses.ToList(),
                    TotalClassCount = f.TotalClassCount,
                    TargetLayer = f.TargetLayer,
                    SectionColor = f.SectionColor,
                    LineWeight = f.LineWeight
                }).ToList()
            };
            // CreateDirectory does nothing when the folder already exists, so repeated saves work;
            // for the default path the folder is CivilBatchSuite under roaming application data.
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, _jsonOptions));
        }

        private static string GetDefaultSettingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CivilBatchSuite",
                "slicer_settings.json");
        }

        private void Load()
        {
            try
            {
                // A missing file throws FileNotFoundException, a file holding JSON null gives a
                // null settings object, and a file without an IfcFiles array makes the foreach
                // dereference null; all three land in the catch. An option whose key alone is
                // absent takes its type's default instead, so a file lacking TessellationStep
                // loads it as 0, not 1.0.
                SettingsFile settings = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(_settingsPath));
                _draftingMode = settings.DraftingMode;
                _tessellationStep = settings.TessellationStep;
                _overlapCleanupLevel = settings.OverlapCleanupLevel;
                foreach (var entry in settings.IfcFiles)
                {
                    var file = new IfcFileData
                    {
                        FilePath = entry.FilePath,
                        FileName = entry.FileName,
                        IsSelected = entry.IsSelected,
                        TargetLayer = entry.TargetLayer,
                        SectionColor = entry.SectionColor,
                        LineWeight = entry.LineWeight
                    };
                    file.ApplyClassFilter(entry.SelectedClasses, entry.TotalClassCount);
                    IfcFiles.Add(file);
                }
            }
            catch (Exception)
            {
                // A missing, corrupt or unreadable file leaves the defaults.
                _draftingMode = DraftingMode.CrossSections;
                _tessellationStep = 1.0;
                _overlapCleanupLevel = OverlapCleanupLevel.None;
                // Clearing removes any files added before the failure, so one bad entry late in
                // the list discards the whole list and all options, not just that entry.
                IfcFiles.Clear();
            }
        }

        /// <summary>
        /// The shape of the settings file.
        /// </summary>
        private sealed class SettingsFile
        {
            public DraftingMode DraftingMode { get; set; }
            public double TessellationStep { get; set; }
            public OverlapCleanupLevel OverlapCleanupLevel { get; set; }
            public List<IfcFileEntry> IfcFiles { get; set; }
        }

        private sealed class IfcFileEntry
        {
            public string FilePath { get; set; }
            public string FileName { get; set; }
            public bool IsSelected { get; set; }
            public List<string> SelectedClasses { get; set; }
            public int TotalClassCount { get; set; }
            public string TargetLayer { get; set; }
            public int SectionColor { get; set; }
            public int LineWeight { get; set; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
