/*
 * Backs a panel that loads projection targets from the active drawing and projects checked IFC
 * files onto them. Targets are either section views, kept as flat rows grouped by sample line
 * group, or profile views. Generate and Update resolve a target set for each IFC file, send the
 * matching alignment or sample-line segments to the geometry engine over IPC, and hand the
 * returned contour loops to the drafting service. Drafting mode, tessellation step and overlap
 * cleanup level live in the shared SlicerSession singleton, and this class relays the session's
 * change notifications. Targets must be loaded before either action, because both look up groups
 * or profile views among the loaded rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using BatchAlignmentProfileTools.Core;
using Civil3DSlicer.Client.Models;
using Civil3DSlicer.Client.Services;
using Civil3DSlicer.Client.State;
using Civil3DSlicer.Engine.Dto;

namespace Civil3DSlicer.Client.ViewModels
{
    /// <summary>
    /// Backs the IFC projection panel. Targets (Sample Line Groups or Profile Views) are loaded
    /// into panel-local rows, and projection only runs through the explicit Generate / Update
    /// buttons.
    /// </summary>
    public class IfcProjectionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Reads targets, sample lines and segments from the drawing. Every call to it is
        /// synchronous on the caller's thread.
        /// </summary>
        private readonly ICivil3DReaderService _readerService;
        /// <summary>
        /// Draws, erases and reports projections. Its record of projected view handles is what
        /// makes Update possible.
        /// </summary>
        private readonly Civil3DDraftingService _draftingService;
        /// <summary>
        /// Sends slice requests to the geometry engine and awaits the response.
        /// </summary>
        private readonly IpcClientService _ipcClient;

        /// <summary>
        /// Set for the whole of a Generate or Update run, so a second click cannot start an
        /// overlapping run, and several commands report disabled meanwhile.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Cached flag read by CanRunUpdate. Only RefreshProjectedState writes it, so it can lag
        /// behind the drawing until the next load, clear or draft.
        /// </summary>
        private bool _hasAnyProjected;
        private string _statusMessage = "Ready.";

        /// <summary>
        /// Source for SectionRowsView. Each row is also added to a SectionGroupHeader during
        /// loading, and the grid's groups are built from that header.
        /// </summary>
        private readonly ObservableCollection<SectionViewRow> _sectionRows =
            new ObservableCollection<SectionViewRow>();

        /// <summary>
        /// Offers every value of the enum to the picker. The cast holds because Enum.GetValues
        /// returns an array of the enum's own type.
        /// </summary>
        public IReadOnlyList<OverlapCleanupLevel> OverlapCleanupLevels { get; } =
            (OverlapCleanupLevel[])Enum.GetValues(typeof(OverlapCleanupLevel));

        public IfcProjectionViewModel(
            ICivil3DReaderService readerService,
            Civil3DDraftingService draftingService,
            IpcClientService ipcClient)
        {
            // The services are required; a null argument fails here rather than on the first
            // command.
            _readerService = readerService ?? throw new ArgumentNullException(nameof(readerService));
            _draftingService = draftingService ?? throw new ArgumentNullException(nameof(draftingService));
            _ipcClient = ipcClient ?? throw new ArgumentNullException(nameof(ipcClient));

            ProfileViews = new ObservableCollection<AlignmentProfileData>();

            // Group the section-view rows by their parent group for the grid's collapsible groups.
            var groupedView = new CollectionViewSource { Source = _sectionRows };
            // Rows are grouped by their Group value, the same object whose IsExpanded flag
            // ApplyPickedHandles and ExecuteLoadGroups set.
            groupedView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SectionViewRow.Group)));
            SectionRowsView = groupedView.View;

            // These can-execute predicates depend on IsBusy, the mode and selections.
            // RefreshProjectedState and mode changes call
            // CommandManager.InvalidateRequerySuggested so WPF asks again.
            LoadGroupsCommand = new RelayCommand(_ => ExecuteLoadGroups(), _ => !IsBusy);
            // Both buttons share ExecuteDraftAsync, and the label chooses the path. "Update" is
            // compared case-insensitively, and any other label behaves as Generate.
            GenerateSectionsCommand = new RelayCommand(async _ => await ExecuteDraftAsync("Generate"), a => CanRunGenerate());
            UpdateSectionsCommand = new RelayCommand(async _ => await ExecuteDraftAsync("Update"), a => CanRunUpdate());
            // Picking from the drawing adds only section-view rows, so it is enabled only in
            // cross-section mode.
            AddPickedCommand = new RelayCommand(a => ExecuteAddPicked(), a => !IsBusy && IsCrossSectionMode);
            UncheckAllCommand = new RelayCommand(a => ExecuteUncheckAll(), a => !IsBusy && IsCrossSectionMode);
            ClearAllCommand = new RelayCommand(a => ExecuteClearAll(), a => !IsBusy);
            ClearPickedCommand = new RelayCommand(a => ExecuteClearPicked(), a => !IsBusy);

            // Lets mode, step and cleanup-level changes made anywhere in the session reach the
            // bindings on this panel.
            SlicerSession.Instance.PropertyChanged += OnSessionPropertyChanged;
        }

        /// <summary>
        /// The IFC list is shared session state, not owned by this panel. Its IsSelected flags feed
        /// both can-execute checks.
        /// </summary>
        public ObservableCollection<IfcFileData> IfcFiles => SlicerSession.Instance.IfcFiles;

        // Flat rows, grouped by parent group for the grid's collapsible groups.
        public ICollectionView SectionRowsView { get; }

        // Profile views discovered in the drawing (used only in Profile View mode).
        public ObservableCollection<AlignmentProfileData> ProfileViews { get; }

        public bool IsBusy
        {
            get => _isBusy;
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            private set { _isBusy = value; OnPropertyChanged(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// There is no local backing field. Setting it writes the session, and the UI learns of the
        /// change when the session's notification comes back through OnSessionPropertyChanged.
        /// </summary>
        public DraftingMode DraftingMode
        {
            get => SlicerSession.Instance.DraftingMode;
            set => SlicerSession.Instance.DraftingMode = value;
        }

        public bool IsCrossSectionMode
        {
            get => DraftingMode == DraftingMode.CrossSections;
            // A false value is ignored, so radio-button pairs can bind here: unchecking one button
            // leaves the mode alone, and the other button's true sets it.
            set { if (value) DraftingMode = DraftingMode.CrossSections; }
        }

        public bool IsProfileViewMode
        {
            get => DraftingMode == DraftingMode.ProfileViews;
            set { if (value) DraftingMode = DraftingMode.ProfileViews; }
        }

        public double TessellationStep
        {
            get => SlicerSession.Instance.TessellationStep;
            set => SlicerSession.Instance.TessellationStep = value;
        }

        public OverlapCleanupLevel OverlapCleanupLevel
        {
            get => SlicerSession.Instance.OverlapCleanupLevel;
            set => SlicerSession.Instance.OverlapCleanupLevel = value;
        }

        /// <summary>
        /// Depends only on the mode, so OnSessionPropertyChanged re-raises it whenever the mode
        /// changes.
        /// </summary>
        public string TargetListHeader => IsProfileViewMode ? "ALIGNMENTS & PROFILE VIEWS" : "SAMPLE LINE GROUPS";

        public ICommand LoadGroupsCommand { get; }
        public ICommand GenerateSectionsCommand { get; }
        public ICommand UpdateSectionsCommand { get; }
        public ICommand AddPickedCommand { get; }
        public ICommand UncheckAllCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand ClearPickedCommand { get; }

        // Generate is enabled when not busy AND ≥1 IFC checked AND ≥1 checked target exists.
        private bool CanRunGenerate()
        {
            // Unlike ExecuteDraftAsync, this checks only the IsSelected flag, not whether the file
            // still exists on disk.
            if (IsBusy) return false;
            if (!IfcFiles.Any(f => f.IsSelected)) return false;
            return HasCheckedTargets();
        }

        // Update is enabled when not busy AND ≥1 IFC checked AND something was already projected.
        private bool CanRunUpdate()
        {
            // Update needs no ticked targets, because it redraws whatever each IFC already has
            // projected. It needs only the cached flag.
            if (IsBusy) return false;
            if (!IfcFiles.Any(f => f.IsSelected)) return false;
            return _hasAnyProjected;
        }

        /// <summary>
        /// In cross-section mode a checked row with an empty handle does not count, because
        /// GetCheckedSectionViewHandles skips it.
        /// </summary>
        private bool HasCheckedTargets() => IsProfileViewMode
            ? ProfileViews.Any(p => p.IsSelected)
            : GetCheckedSectionViewHandles().Count > 0;

        // Recomputes whether any projection exists in the drawing and refreshes command state.
        private void RefreshProjectedState()
        {
            try
            {
                // Passes null as the file argument, unlike the per-file call made during Update.
                _hasAnyProjected = _draftingService.GetProjectedViewHandles(null).Count > 0;
            }
            catch
            {
                // Any failure is treated as nothing projected, which disables Update rather than
                // surfacing the error.
                _hasAnyProjected = false;
            }

            // Makes WPF re-evaluate every command's can-execute state, since _hasAnyProjected and
            // IsBusy feed those predicates.
            CommandManager.InvalidateRequerySuggested();
        }

        private HashSet<string> GetCheckedSectionViewHandles()
        {
            // Handles are compared case-insensitively. Duplicates collapse, so two rows with the
            // same handle count once.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in _sectionRows)
                if (row.IsChecked && !string.IsNullOrEmpty(row.SectionViewHandle))
                    set.Add(row.SectionViewHandle);
            return set;
        }

        // Applies a check value to every given section-view row.
        public void ApplyCheckToSelection(bool value, System.Collections.IEnumerable items)
        {
            // Takes the grid's multi-selection as a plain enumerable. Items that are not section
            // rows, such as group headers, are passed over, and a null argument does nothing.
            if (items == null) return;
            foreach (var item in items)
                if (item is SectionViewRow sectionRow)
                    sectionRow.IsChecked = value;
        }

        /// <summary>
        /// Rebuilds only the list for the current mode; the other mode's list is left as it was.
        /// Every reload starts rows unchecked, so earlier ticks are lost unless a caller restores
        /// them, as ExecuteAddPicked does.
        /// </summary>
        private void ExecuteLoadGroups()
        {
            try
            {
                if (IsProfileViewMode)
                {
                    StatusMessage = "Status: Reading Profile Views from active drawing...";
                    // Cleared before reading, so a failed read leaves the list empty or partly
                    // filled.
                    ProfileViews.Clear();

                    foreach (var pv in _readerService.GetProfileViews())
                        ProfileViews.Add(pv);

                    StatusMessage = ProfileViews.Count == 0
                        ? "No Profile Views found in the active drawing."
                        : $"Loaded {ProfileViews.Count} Profile View(s).";
                }
                else
                {
                    StatusMessage = "Status: Reading Section View targets from active drawing...";
                    _sectionRows.Clear();

                    // The tree nests groups, then sample lines, then section views. Rows exist
                    // only at the section-view level, so a sample line with no views adds nothing.
                    var tree = _readerService.GetSectionViewTree();

                    // Build the grouped header objects, then expand them only when there is a single group.
                    var headers = new List<SectionGroupHeader>();
                    foreach (var group in tree)
                    {
                        // A header is created even for a group that yields no rows, and it still
                        // counts toward tree.Count in the status text.
                        var header = new SectionGroupHeader(
                            group.Name, group.AlignmentName, group.GroupHandle);
                        foreach (var slNode in group.Children)
                        {
                            foreach (var svNode in slNode.Children)
                            {
                                var row = new SectionViewRow(
                                    group.Name,
                                    group.AlignmentName,
                                    group.GroupHandle,
                                    slNode.Name,
                                    slNode.Station,
                                    svNode.Name,
                                    svNode.SectionViewHandle);
                                header.Add(row);
                                _sectionRows.Add(row);
                            }
                        }
                        headers.Add(header);
                    }

                    // Example: a drawing with one group opens it expanded; with two groups both
                    // start collapsed to keep the grid short.
                    bool expandAll = headers.Count == 1;
                    foreach (var header in headers)
                        header.IsExpanded = expandAll;

                    // Refreshes the grouped view after the bulk rebuild.
                    SectionRowsView.Refresh();

                    // Example: two groups holding three and two section views give "Loaded 2
                    // group(s), 5 section view(s)."
                    StatusMessage = _sectionRows.Count == 0
                        ? "No Section Views found in the active drawing."
                        : $"Loaded {tree.Count} group(s), {_sectionRows.Count} section view(s).";
                }
            }
            catch (Exception ex)
            {
                // The message names the list for the mode that was active when the failure
                // happened.
                StatusMessage = IsProfileViewMode
                    ? "Failed to load profile views: " + ex.Message
                    : "Failed to load section views: " + ex.Message;
            }

            // Runs after both success and failure, because loading is also the point where Update
            // availability is rechecked.
            RefreshProjectedState();
        }

        private void ExecuteClearAll()
        {
            try
            {
                // Asks for confirmation first; any answer other than Yes returns, and the finally
                // block still refreshes command state.
                var confirm = MessageBox.Show(
                    "Erase ALL IFC projection geometry created by this tool from the drawing?",
                    "Clear All",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation);
                if (confirm != MessageBoxResult.Yes)
                    return;

                // Null filters erase projections for every IFC and every view, of both kinds.
                int erased = _draftingService.EraseIfcSections(null, null)
                             + _draftingService.EraseIfcProfiles(null, null);

                // Both target lists are unchecked whatever the current mode, since both kinds of
                // projection were erased.
                foreach (var row in _sectionRows)
                    row.IsChecked = false;
                foreach (var pv in ProfileViews)
                    pv.IsSelected = false;

                // The count is the sum of the section and profile erase results.
                StatusMessage = $"Cleared {erased} entities (all IFC projections).";
            }
            catch (Exception ex)
            {
                StatusMessage = "Clear All failed: " + ex.Message;
            }
            finally
            {
                RefreshProjectedState();
            }
        }

        /// <summary>
        /// Picks views in the current mode, erases every IFC's projection on each, and unchecks the
        /// matching target. noneCount tracks picked views that had nothing to erase, for example
        /// three picked with one empty gives "…; 1 picked view(s) had no projection."
        /// </summary>
        private void ExecuteClearPicked()
        {
            try
            {
                int totalErased = 0;
                int noneCount = 0;

                if (IsProfileViewMode)
                {
                    var handles = _readerService.PickProfileViewHandles();
                    if (handles.Count == 0)
                    {
                        StatusMessage = "No profile views were picked.";
                        // This return also passes through the finally block, so command state is
                        // refreshed even when nothing was picked.
                        return;
                    }

                    foreach (var handle in handles)
                    {
                        // A null first argument erases projections from every IFC file on this one
                        // view.
                        int profErased = _draftingService.EraseIfcProfiles(null, handle);
                        totalErased += profErased;
                        if (profErased == 0) { noneCount++; }

                        // Uncheck profile viewer row
                        foreach (var pv in ProfileViews)
                        {
                            // Matches by handle case-insensitively and unchecks every loaded
                            // profile view that matches.
                            if (string.Equals(pv.ObjectIdHandle, handle, StringComparison.OrdinalIgnoreCase))
                                pv.IsSelected = false;
                        }
                    }
                }
                else
                {
                    var handles = _readerService.PickSectionViewHandles();
                    if (handles.Count == 0)
                    {
                        StatusMessage = "No section views were picked.";
                        return;
                    }

                    // A handle lookup over the loaded rows; when two rows share a handle, the
                    // later one wins.
                    var lookup = new Dictionary<string, SectionViewRow>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in _sectionRows)
                        lookup[row.SectionViewHandle] = row;

                    foreach (var handle in handles)
                    {
                        int erased = _draftingService.EraseIfcSections(null, handle);
                        totalErased += erased;
                        if (erased == 0) { noneCount++; }

                        // A picked view with no loaded row is still erased; there is simply no
                        // checkbox to clear.
                        if (lookup.TryGetValue(handle, out var row))
                            row.IsChecked = false;
                    }
                }

                StatusMessage = noneCount == 0
                    ? $"Cleared {totalErased} entities from the picked view(s)."
                    : $"Cleared {totalErased} entities; {noneCount} picked view(s) had no projection.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Clear Picked failed: " + ex.Message;
            }
            finally
            {
                RefreshProjectedState();
            }
        }

        /// <summary>
        /// Ticks the rows for views picked in the drawing. If some picks have no row, it reloads
        /// once and tries again before reporting what is still missing.
        /// </summary>
        private void ExecuteAddPicked()
        {
            try
            {
                var handles = _readerService.PickSectionViewHandles();
                if (handles.Count == 0)
                {
                    StatusMessage = "No section views were picked.";
                    return;
                }

                var missing = ApplyPickedHandles(handles);
                if (missing.Count > 0)
                {
                    // Grid may be empty or stale (e.g. user deleted a section view after loading).
                    // Refresh once, tick again the rows ticked before, and retry before reporting.
                    var ticked = _sectionRows.Where(r => r.IsChecked).Select(r => r.SectionViewHandle).ToList();
                    // Called directly rather than through the command. The reload always rebuilds
                    // section rows, since this command is enabled only in cross-section mode.
                    ExecuteLoadGroups();
                    // Restores the earlier ticks by handle, so a view deleted since the last load
                    // simply drops out.
                    foreach (var row in _sectionRows.Where(r => ticked.Contains(r.SectionViewHandle)))
                        row.IsChecked = true;
                    // The second result is final; anything still missing is reported, not retried.
                    missing = ApplyPickedHandles(handles);
                }

                // Example: four picked handles with one unmatched give "Checked 3 section view(s);
                // not found: …". Duplicate picks each count toward the total.
                int applied = handles.Count - missing.Count;
                StatusMessage = missing.Count == 0
                    ? $"Checked {applied} section view(s)."
                    : $"Checked {applied} section view(s); not found: {string.Join(", ", missing)}.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Add-picked failed: " + ex.Message;
            }
        }

        // Checks rows whose handles are in the drawing; returns the handles that had no row.
        private List<string> ApplyPickedHandles(IReadOnlyList<string> handles)
        {
            // Built on every call, so it reflects the rows as they stand after any reload.
            var lookup = new Dictionary<string, SectionViewRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in _sectionRows)
                lookup[row.SectionViewHandle] = row;

            var missing = new List<string>();
            foreach (var handle in handles)
            {
                if (lookup.TryGetValue(handle, out var row))
                {
                    row.IsChecked = true;
                    // The row's group is expanded so the newly ticked row is visible.
                    if (row.Group != null)
                        row.Group.IsExpanded = true;   // make the ticked row visible
                }
                else
                {
                    missing.Add(handle);
                }
            }
            return missing;
        }

        /// <summary>
        /// Leaves the profile-view list and any drawn projections untouched.
        /// </summary>
        private void ExecuteUncheckAll()
        {
            foreach (var row in _sectionRows)
                row.IsChecked = false;
        }

        private async Task ExecuteDraftAsync(string actionLabel)
        {
            // Guards re-entry, because an async command can be invoked again before the
            // can-execute state is re-queried.
            if (IsBusy) return;
            // Set before the first await so the whole run, including its pauses, counts as busy.
            IsBusy = true;

            try
            {
                // Files that are checked but missing on disk are dropped without a message, as
                // long as at least one checked file still exists.
                var selectedFiles = IfcFiles.Where(f => f.IsSelected && System.IO.File.Exists(f.FilePath)).ToList();
                if (selectedFiles.Count == 0)
                {
                    StatusMessage = "No IFC files are checked, or selected files are missing on disk.";
                    return;
                }

                if (IsProfileViewMode)
                    await ExecuteProfileDraftAsync(selectedFiles, actionLabel);
                else
                    await ExecuteSectionDraftAsync(selectedFiles, actionLabel);
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the inner per-group or per-file handlers reach here,
                // and they end the whole run.
                StatusMessage = "Error: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                // Clears the busy flag first, then re-queries commands so both buttons come back
                // with fresh projected state.
                RefreshProjectedState();
            }
        }

        /// <summary>
        /// Cross-section drafting. For each sample line group that holds a target, it reads the
        /// group's sample lines and segments once, slices them against each IFC in turn, merges the
        /// slices per sample line, and draws each merged slice on that sample line's section views
        /// that the IFC targets.
        /// </summary>
        private async Task ExecuteSectionDraftAsync(List<IfcFileData> selectedFiles, string actionLabel)
        {
            bool isUpdate = string.Equals(actionLabel, "Update", StringComparison.OrdinalIgnoreCase);

            // Per-IFC target sets. A line is included for an IFC iff it is a member of that
            // IFC's target set: Update → exactly the lines that IFC already has projected;
            // Generate → all ticked lines.
            var perIfcTargets = new Dictionary<IfcFileData, HashSet<string>>();
            // Example: if IFC A is projected on v1 and v2 and IFC B on v3, Update redraws A only
            // on v1 and v2 and B only on v3. The union, {v1, v2, v3}, decides which groups are
            // read.
            if (isUpdate)
            {
                foreach (var ifc in selectedFiles)
                    perIfcTargets[ifc] = new HashSet<string>(
                        _draftingService.GetProjectedViewHandles(ifc.FilePath),
                        StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                var checkedSet = GetCheckedSectionViewHandles();
                // Generate gives every IFC the same set instance; the set is only read afterwards.
                foreach (var ifc in selectedFiles)
                    perIfcTargets[ifc] = checkedSet;
            }

            var allTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in perIfcTargets.Values)
                allTargets.UnionWith(set);
            // Nothing is sent to the engine when no IFC has any target.
            if (allTargets.Count == 0)
            {
                StatusMessage = isUpdate
                    ? "Nothing to update — no already-projected section views for the selected IFC(s)."
                    : "Please check at least one section view target first.";
                return;
            }

            // Group selected rows by parent Group so each Civil 3D extents call
            // covers only one group's stations.
            var selectedGroups = _sectionRows
                .Where(r => allTargets.Contains(r.SectionViewHandle))
                .GroupBy(r => r.GroupHandle, StringComparer.OrdinalIgnoreCase)
                .Select(gr => new { Name = gr.First().GroupName, GroupHandle = gr.Key })
                .ToList();

            int totalDrawn = 0;
            int totalErrors = 0;

            foreach (var slg in selectedGroups)
            {
                StatusMessage = $"Status: Reading Sample Lines for group '{slg.Name}'...";
                await Task.Yield(); // Allow UI to update text

                IReadOnlyList<SampleLineData> sampleLines;
                IReadOnlyList<ExtractionSegmentDto> segments;

                try
                {
                    // Both reads are synchronous. A failure in either skips this group for every
                    // IFC.
                    sampleLines = _readerService.GetSampleLines(slg.GroupHandle);
                    segments = _readerService.ExtractSampleLineSegments(slg.GroupHandle);
                }
                catch (Exception ex)
                {
                    StatusMessage = "ERROR [Reader]: " + ex.Message;
                    totalErrors++;
                    // The pause keeps the error on screen before the next status message
                    // overwrites it; the run then continues with the next group.
                    await Task.Delay(5000); // Pause to show the error before continuing
                    continue;
                }

                // An empty group is skipped without counting as an error or showing a message.
                if (sampleLines.Count == 0 || segments.Count == 0)
                    continue;

                // Keyed case-insensitively so the handles parsed from engine segment IDs match
                // regardless of letter case.
                var sampleLineByHandle = sampleLines
                    .ToDictionary(sl => sl.SampleLineHandle, sl => sl, StringComparer.OrdinalIgnoreCase);

                // One request per IFC per group, carrying all of the group's segments and that
                // IFC's selected classes.
                foreach (var ifc in selectedFiles)
                {
                    StatusMessage = $"Status: Processing 3D geometry for {ifc.FileName}... (Initial caching may take several minutes)";

                    var request = new SliceRequestDto
                    {
                        IfcFilePaths = new List<string> { ifc.FilePath },
                        Segments = segments.ToList(),
                        AllowedClasses = ifc.SelectedClasses.ToList()
                    };

                    SliceResponseDto response;
                    try
                    {
                        response = await _ipcClient.SendRequestAsync(request);
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = "ERROR [Geometry Engine]: " + ex.Message;
                        totalErrors++;
                        await Task.Delay(5000);
                        continue;
                    }

                    // A reply that reports failure, or carries no station results, counts as one
                    // error and skips only this IFC for this group.
                    if (!response.Success || response.StationResults == null)
                    {
                        StatusMessage = "ERROR [Data Validation]: " + (response.ErrorMessage ?? "Unknown failure");
                        totalErrors++;
                        await Task.Delay(5000);
                        continue;
                    }

                    // Multiple segment results for the same sample line merge into one result.
                    var resultsBySampleLine = new Dictionary<string, StationSliceResult>(StringComparer.OrdinalIgnoreCase);
                    foreach (var res in response.StationResults)
                    {
                        // Results whose segment ID does not parse to a sample-line handle are
                        // dropped.
                        var slHandle = TryParseSampleLineHandle(res.SegmentId);
                        if (slHandle == null) continue;

                        if (!resultsBySampleLine.TryGetValue(slHandle, out var bucket))
                        {
                            // Station comes from the first result seen for that sample line; loops
                            // from every later result are appended to this same bucket.
                            bucket = new StationSliceResult
                            {
                                SegmentId = slHandle,
                                Station = res.Station,
                                Success = true,
                            };
                            resultsBySampleLine[slHandle] = bucket;
                        }
                        foreach (var loop in res.ContourLoops)
                            bucket.ContourLoops.Add(loop);
                    }

                    StatusMessage = $"Status: Drafting Polylines in Civil 3D for {ifc.FileName} ({slg.Name})...";
                    await Task.Yield(); // Allow UI to update text

                    int processed = 0;
                    foreach (var kvp in resultsBySampleLine)
                    {
                        var slHandle = kvp.Key;
                        var mergedResult = kvp.Value;

                        // A merged result whose handle is not among this group's sample lines is
                        // skipped.
                        if (!sampleLineByHandle.TryGetValue(slHandle, out var sl)) continue;
                        // A sample line can have several section views, and each one is drawn only
                        // if it is in this IFC's target set.
                        foreach (var svHandle in sl.SectionViewHandles)
                        {
                            if (!perIfcTargets[ifc].Contains(svHandle)) continue;
                            try
                            {
                                // Called even when the merged result has no loops, but totalDrawn
                                // counts only draws that carried loops.
                                _draftingService.DrawIfcSection(
                                    mergedResult,
                                    svHandle,
                                    ifc.FilePath,
                                    ifc.TargetLayer,
                                    ifc.SectionColor,
                                    ifc.LineWeight);
                                if (mergedResult.ContourLoops.Count > 0) totalDrawn++;
                            }
                            catch (Exception ex)
                            {
                                StatusMessage = "ERROR [Drafting]: " + ex.Message;
                                totalErrors++;
                                // A drafting failure costs a shorter pause than reader or engine
                                // failures, and drafting continues with the next view.
                                await Task.Delay(2000);
                            }
                        }

                        // Update progress text every 10 sample lines so the UI doesn't freeze
                        processed++;
                        // Counts sample lines, not views. Example: 25 merged results update the
                        // text after the 10th and 20th.
                        if (processed % 10 == 0)
                        {
                            StatusMessage = $"Status: Drafting Polylines for {ifc.FileName}... ({processed}/{resultsBySampleLine.Count})";
                            await Task.Yield();
                        }
                    }
                }
            }

            // Errors accumulate over every group, IFC and view in the run.
            StatusMessage = totalErrors == 0
                ? $"Status: Complete! Drafted {totalDrawn} section(s)."
                : $"Status: Complete with {totalErrors} error(s). Drafted {totalDrawn} section(s).";
        }

        /// <summary>
        /// Profile-view drafting. Each target profile view's parent alignment is tessellated once
        /// at the session step, those segments are sliced against each IFC that targets the view,
        /// and every returned loop is merged into one result that is drawn on the profile view.
        /// </summary>
        private async Task ExecuteProfileDraftAsync(List<IfcFileData> selectedFiles, string actionLabel)
        {
            bool isUpdate = string.Equals(actionLabel, "Update", StringComparison.OrdinalIgnoreCase);

            // Written as a negated comparison so NaN fails as well as zero and negative steps.
            if (!(TessellationStep > 0.0))
            {
                StatusMessage = "Tessellation Step must be greater than zero.";
                return;
            }

            // Per-IFC target sets. A profile view is included for an IFC iff it is a member
            // of that IFC's target set: Update → exactly the profile views that IFC already
            // has projected; Generate → all ticked profile views.
            var perIfcTargets = new Dictionary<IfcFileData, HashSet<string>>();
            if (isUpdate)
            {
                foreach (var ifc in selectedFiles)
                    perIfcTargets[ifc] = new HashSet<string>(
                        _draftingService.GetProjectedViewHandles(ifc.FilePath),
                        StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                // Generate targets the ticked profile views, keyed by their object handle.
                var checkedSet = new HashSet<string>(
                    ProfileViews.Where(p => p.IsSelected).Select(p => p.ObjectIdHandle),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var ifc in selectedFiles)
                    perIfcTargets[ifc] = checkedSet;
            }

            var allTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in perIfcTargets.Values)
                allTargets.UnionWith(set);

            // Update targets whose profile view is not in the loaded list are dropped, so the list
            // must be loaded first.
            var selectedProfileViews = ProfileViews
                .Where(pv => allTargets.Contains(pv.ObjectIdHandle))
                .ToList();

            if (selectedProfileViews.Count == 0)
            {
                StatusMessage = isUpdate
                    ? "Nothing to update — no already-projected profile views for the selected IFC(s)."
                    : "Please select at least one Profile View first.";
                return;
            }

            int totalDrawn = 0;
            int totalErrors = 0;

            foreach (var pv in selectedProfileViews)
            {
                // Without an alignment there is nothing to tessellate; this counts as an error,
                // with a short pause so the message can be read.
                if (string.IsNullOrWhiteSpace(pv.AlignmentHandle))
                {
                    StatusMessage = $"Skipping '{pv.ProfileViewName}' — no parent alignment resolved.";
                    totalErrors++;
                    await Task.Delay(2000);
                    continue;
                }

                StatusMessage = $"Status: Tessellating alignment '{pv.AlignmentName}' at {TessellationStep:0.##} units...";
                await Task.Yield();

                IReadOnlyList<ExtractionSegmentDto> segments;
                try
                {
                    // Tessellated once per profile view, and the same segments are reused for
                    // every IFC.
                    segments = _readerService.ExtractAlignmentSegments(pv.AlignmentHandle, TessellationStep);
                }
                catch (Exception ex)
                {
                    StatusMessage = $"ERROR [Reader] '{pv.ProfileViewName}': " + ex.Message;
                    totalErrors++;
                    await Task.Delay(5000);
                    continue;
                }

                // An alignment that yields no segments is skipped with a message but is not
                // counted as an error.
                if (segments.Count == 0)
                {
                    StatusMessage = $"No alignment segments produced for '{pv.AlignmentName}'.";
                    continue;
                }

                foreach (var ifc in selectedFiles)
                {
                    // In Update mode an IFC is sliced here only if it already has a projection on
                    // this profile view.
                    if (!perIfcTargets[ifc].Contains(pv.ObjectIdHandle)) continue;

                    StatusMessage = $"Status: Processing 3D geometry for {ifc.FileName} on '{pv.ProfileViewName}'... (Initial caching may take several minutes)";

                    var request = new SliceRequestDto
                    {
                        IfcFilePaths = new List<string> { ifc.FilePath },
                        Segments = segments.ToList(),
                        AllowedClasses = ifc.SelectedClasses.ToList()
                    };

                    SliceResponseDto response;
                    try
                    {
                        response = await _ipcClient.SendRequestAsync(request);
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = "ERROR [Geometry Engine]: " + ex.Message;
                        totalErrors++;
                        await Task.Delay(5000);
                        continue;
                    }

                    // Failure here costs this IFC on this profile view only.
                    if (!response.Success || response.StationResults == null)
                    {
                        StatusMessage = "ERROR [Data Validation]: " + (response.ErrorMessage ?? "Unknown failure");
                        totalErrors++;
                        await Task.Delay(5000);
                        continue;
                    }

                    // Collapse all station results into one merged slice for the profile view.
                    var combined = new StationSliceResult
                    {
                        SegmentId = pv.ObjectIdHandle,
                        Station = 0.0,
                        Success = true,
                    };
                    foreach (var res in response.StationResults)
                    {
                        foreach (var loop in res.ContourLoops)
                            combined.ContourLoops.Add(loop);
                    }

                    // A slice with no loops is not drawn and not counted, unlike the section path,
                    // which still calls the drafting service for empty slices.
                    if (combined.ContourLoops.Count == 0)
                        continue;

                    StatusMessage = $"Status: Drafting Profile Polylines for {ifc.FileName} on '{pv.ProfileViewName}'...";
                    await Task.Yield();

                    try
                    {
                        // Uses the IFC's EffectiveProfileColor here, whereas section drafting uses
                        // SectionColor.
                        _draftingService.DrawIfcProfile(
                            combined,
                            pv.ObjectIdHandle,
                            pv.AlignmentHandle,
                            ifc.FilePath,
                            ifc.TargetLayer,
                            ifc.EffectiveProfileColor,
                            ifc.LineWeight);
                        // Counts one per IFC per profile view successfully drawn.
                        totalDrawn++;
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = "ERROR [Drafting]: " + ex.Message;
                        totalErrors++;
                        await Task.Delay(2000);
                    }
                }
            }

            StatusMessage = totalErrors == 0
                ? $"Status: Complete! Drafted {totalDrawn} profile view(s)."
                : $"Status: Complete with {totalErrors} error(s). Drafted {totalDrawn} profile view(s).";
        }

        /// <summary>
        /// Expects IDs of the form "SL_&lt;handle&gt;_&lt;suffix&gt;" and returns the part between
        /// the prefix and the last underscore. Example: in "SL_2F4_3" the last underscore is at
        /// index 6, so Substring(3, 3) gives "2F4". Because the last underscore is used, a handle
        /// may itself contain underscores.
        /// </summary>
        private static string TryParseSampleLineHandle(string segmentId)
        {
            if (string.IsNullOrEmpty(segmentId)) return null;
            if (!segmentId.StartsWith("SL_", StringComparison.Ordinal)) return null;

            int lastUnderscore = segmentId.LastIndexOf('_');
            // Rejects "SL_" followed by nothing, where the last underscore is the prefix's own,
            // and "SL__x", where an empty handle would result.
            if (lastUnderscore <= 3) return null;

            return segmentId.Substring(3, lastUnderscore - 3);
        }

        /// <summary>
        /// Re-raises session changes under this view model's property names so bindings refresh. A
        /// mode change also re-queries commands, because several can-execute predicates depend on
        /// the mode.
        /// </summary>
        private void OnSessionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SlicerSession.DraftingMode))
            {
                OnPropertyChanged(nameof(DraftingMode));
                OnPropertyChanged(nameof(IsCrossSectionMode));
                OnPropertyChanged(nameof(IsProfileViewMode));
                OnPropertyChanged(nameof(TargetListHeader));
                CommandManager.InvalidateRequerySuggested();
            }
            else if (e.PropertyName == nameof(SlicerSession.TessellationStep))
            {
                OnPropertyChanged(nameof(TessellationStep));
            }
            else if (e.PropertyName == nameof(SlicerSession.OverlapCleanupLevel))
            {
                OnPropertyChanged(nameof(OverlapCleanupLevel));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
