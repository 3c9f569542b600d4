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
        private static readonly Lazy<SlicerSession> _instance =
            new Lazy<SlicerSession>(() => new SlicerSession(GetDefaultSettingsPath()));

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly string _settingsPath;
        private DraftingMode _draftingMode = DraftingMode.CrossSections;
        private double _tessellationStep = 1.0;
        private OverlapCleanupLevel _overlapCleanupLevel = OverlapCleanupLevel.None;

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
            var settings = new SettingsFile
            {
                DraftingMode = DraftingMode.ToString(),
                TessellationStep = TessellationStep,
                OverlapCleanupLevel = OverlapCleanupLevel.ToString(),
                IfcFiles = IfcFiles
                    .Where(f => f != null)
                    .Select(f => new IfcFileEntry
                    {
                        FilePath = f.FilePath,
                        FileName = f.FileName,
                        IsSelected = f.IsSelected,
                        SelectedClasses = f.SelectedClasses.ToList(),
                        TotalClassCount = f.TotalClassCount,
                        TargetLayer = f.TargetLayer,
                        SectionColor = f.SectionColor,
                        LineWeight = f.LineWeight
                    })
                    .ToList()
            };

            string folder = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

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
            SettingsFile settings;
            try
            {
                if (!File.Exists(_settingsPath)) return;
                settings = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(_settingsPath), _jsonOptions);
            }
            catch
            {
                // A corrupt or unreadable file is treated like a missing one.
                return;
            }
            if (settings == null) return;

            // Values that are missing or not valid keep their defaults.
            if (Enum.TryParse(settings.DraftingMode, true, out DraftingMode mode)
                && Enum.IsDefined(typeof(DraftingMode), mode))
                _draftingMode = mode;
            if (settings.TessellationStep is double step && step > 0.0 && !double.IsInfinity(step))
                _tessellationStep = step;
            if (Enum.TryParse(settings.OverlapCleanupLevel, true, out OverlapCleanupLevel level)
                && Enum.IsDefined(typeof(OverlapCleanupLevel), level))
                _overlapCleanupLevel = level;

            if (settings.IfcFiles == null) return;
            foreach (var entry in settings.IfcFiles)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.FilePath)) continue;

                var file = new IfcFileData
                {
                    FilePath = entry.FilePath,
                    FileName = string.IsNullOrEmpty(entry.FileName) ? Path.GetFileName(entry.FilePath) : entry.FileName,
                    IsSelected = entry.IsSelected
                };
                file.ApplyClassFilter(entry.SelectedClasses, entry.TotalClassCount);
                if (!string.IsNullOrWhiteSpace(entry.TargetLayer)) file.TargetLayer = entry.TargetLayer;
                if (entry.SectionColor is int color) file.SectionColor = color;
                if (entry.LineWeight is int weight) file.LineWeight = weight;
                IfcFiles.Add(file);
            }
        }

        /// <summary>
        /// The shape of the settings file. Enums are stored by name.
        /// </summary>
        private sealed class SettingsFile
        {
            public string DraftingMode { get; set; }
            public double? TessellationStep { get; set; }
            public string OverlapCleanupLevel { get; set; }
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
            public int? SectionColor { get; set; }
            public int? LineWeight { get; set; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
