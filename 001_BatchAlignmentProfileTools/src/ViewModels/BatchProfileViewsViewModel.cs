/*
 * Drives a Civil 3D batch dialog that creates one profile view per checked alignment and adds
 * surface profiles to each view. LoadDocumentData reads the alignments, the TIN and grid surfaces,
 * and the profile view, profile, label set and band set styles from the active drawing. It fills
 * the bound collections and the name-to-id caches, and it keeps the user's earlier choices by
 * ObjectId or by name. ExecuteDrawProfiles later resolves the chosen names through those caches
 * and places each view at a picked point or on a grid. It then creates the surface profiles,
 * labels them through ApplyLabelSet and assigns them to bottom bands through BandMappings. The
 * window is hidden through the injected callbacks whenever the drawing needs input, and shown
 * again afterwards.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using BatchAlignmentProfileTools.Core;
using BatchAlignmentProfileTools.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Input;


namespace BatchAlignmentProfileTools.ViewModels
{
    /// <summary>
    /// View model bound by the batch profile view dialog. Its state lives in the observable
    /// collections, which the UI edits directly, and in the private style caches, which are rebuilt
    /// on every LoadDocumentData call.
    /// </summary>
    public class BatchProfileViewsViewModel : ViewModelBase
    {
        /// <summary>
        /// Callbacks from the owning window. They are invoked around every editor prompt so the
        /// user can pick in the drawing, and are never null because the constructor rejects null.
        /// </summary>
        private readonly Action _hideWindow;
        private readonly Action _showWindow;

        /// <summary>
        /// Windows shell natural-order string comparison. ExecuteSortByName uses it so that digit
        /// runs compare as numbers, for example "Road 2" sorts before "Road 10".
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        // Style Dictionaries Cache
        private readonly Dictionary<string, ObjectId> _profileViewStyleIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Band set names mapped to style ids, compared case-insensitively. ExecuteDrawProfiles
        /// looks up SelectedBandSet here when it creates each view.
        /// </summary>
        private readonly Dictionary<string, ObjectId> _bandSetIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Profile style names mapped to ids. Each surface's SelectedProfileStyle is resolved here,
        /// and a missing name makes that surface's profile count as skipped.
        /// </summary>
        private readonly Dictionary<string, ObjectId> _profileStyleIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Profile label set names mapped to ids. They are resolved per surface like the profile
        /// styles and then passed both to CreateFromSurface and to ApplyLabelSet.
        /// </summary>
        private readonly Dictionary<string, ObjectId> _profileLabelSetIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        // Style name caches used to fill the per-surface dropdowns
        private readonly List<string> _profileStyleNames = new List<string>();
        /// <summary>
        /// Document-order name lists that are copied into every SurfaceItem's dropdowns. They are
        /// kept apart from the dictionaries so that refreshing a dropdown needs no transaction.
        /// </summary>
        private readonly List<string> _profileLabelSetNames = new List<string>();


        /// <summary>
        /// Alignments offered in the grid. Only items with IsSelected set are drawn, and they are
        /// drawn in this collection's current order, which the move and sort commands change.
        /// </summary>
        public ObservableCollection<AlignmentItem> Alignments { get; } = new ObservableCollection<AlignmentItem>();
        /// <summary>
        /// Surfaces offered for sampling. Each item carries its own profile style and label set
        /// choice, and each item with IsSampled set becomes one profile in every created view.
        /// </summary>
        public ObservableCollection<SurfaceItem> Surfaces { get; } = new ObservableCollection<SurfaceItem>();
        public ObservableCollection<string> AvailableProfileViewStyles { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableBandSets { get; } = new ObservableCollection<string>();
        /// <summary>
        /// One entry per bottom band of the selected band set, in the band set's order.
        /// ExecuteDrawProfiles pairs them with a new view's bottom bands by index.
        /// </summary>
        public ObservableCollection<BandMappingItem> BandMappings { get; } = new ObservableCollection<BandMappingItem>();

        // Placement settings
        private bool _isInteractivePlacement = true;
        /// <summary>
        /// Grid mode and interactive mode exclude each other. Each setter clears the other flag
        /// only when set to true, so both can end up false if a binding sets one to false.
        /// </summary>
        private bool _isGridPlacement;
        /// <summary>
        /// The spacing, column and counter settings are kept as text for binding. They are parsed
        /// with the current culture both in CanDrawProfiles and when drawing.
        /// </summary>
        private string _spacingX = "100.0";
        private string _spacingY = "100.0";
        private string _maxColumnsPerRow = "5";
        /// <summary>
        /// The token "&lt;[Alignment Name]&gt;" in this prefix is replaced with each alignment's
        /// name, and the running counter is appended after it.
        /// </summary>
        private string _profileViewNamePrefix = @"<[Alignment Name]>-PV-";
        private string _profileViewStartCounter = "1";

        private string _selectedProfileViewStyle;
        private string _selectedBandSet;

        public string SelectedProfileViewStyle
        {
            get => _selectedProfileViewStyle;
            // Setting this does not rebuild BandMappings, unlike SelectedBandSet, because the
            // profile view style does not affect the band list.
            set => SetProperty(ref _selectedProfileViewStyle, value);
        }

        public string SelectedBandSet
        {
            get => _selectedBandSet;
            set
            {
                // Changing the band set rebuilds BandMappings from the new set's bottom bands.
                // Surface choices are carried over only for bands with the same name.
                if (SetProperty(ref _selectedBandSet, value))
                    UpdateBandMappings();
            }
        }


        public ICommand SortByNameCommand { get; }
        public ICommand SortByLengthCommand { get; }
        /// <summary>
        /// Sort direction flags. Each one flips on every call of its sort, so the first click sorts
        /// ascending and the next one sorts descending.
        /// </summary>
        private bool _isNameSortedAscending;
        private bool _isLengthSortedAscending;


        private int _selectedAlignmentsCount;
        private int _sampledSurfacesCount;

        /// <summary>
        /// Counts shown in the UI. They are refreshed by UpdateSelectedCounts after any command
        /// that adds, removes, checks or unchecks items.
        /// </summary>
        public int SelectedAlignmentsCount { get => _selectedAlignmentsCount; set => SetProperty(ref _selectedAlignmentsCount, value); }
        public int SampledSurfacesCount { get => _sampledSurfacesCount; set => SetProperty(ref _sampledSurfacesCount, value); }

        private bool _overwriteExistingProfiles;
        /// <summary>
        /// When true, an existing profile with the expected name is erased and recreated, but only
        /// if that profile is of type EG. Other name clashes are always skipped.
        /// </summary>
        public bool OverwriteExistingProfiles { get => _overwriteExistingProfiles; set => SetProperty(ref _overwriteExistingProfiles, value); }

        public bool IsInteractivePlacement
        {
            get => _isInteractivePlacement;
            // Assigning the other backing field directly and then raising its change notification
            // keeps the two radio-style flags consistent without recursing into the other setter.
            set { if (SetProperty(ref _isInteractivePlacement, value) && value) { _isGridPlacement = false; OnPropertyChanged(nameof(IsGridPlacement)); } }
        }

        public bool IsGridPlacement
        {
            get => _isGridPlacement;
            set { if (SetProperty(ref _isGridPlacement, value) && value) { _isInteractivePlacement = false; OnPropertyChanged(nameof(IsInteractivePlacement)); } }
        }

        public string SpacingX
        {
            get => _spacingX;
            // The value is stored and change notification is raised before the blank check throws.
            // The field therefore keeps the blank text, and CanDrawProfiles then refuses to draw
            // until it is valid.
            set { _spacingX = value; OnPropertyChanged(nameof(SpacingX)); if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Field cannot be empty"); }
        }
        public string SpacingY
        {
            get => _spacingY;
            set { _spacingY = value; OnPropertyChanged(nameof(SpacingY)); if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Field cannot be empty"); }
        }
        public string MaxColumnsPerRow
        {
            get => _maxColumnsPerRow;
            set { _maxColumnsPerRow = value; OnPropertyChanged(nameof(MaxColumnsPerRow)); if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Field cannot be empty"); }
        }

        public string ProfileViewNamePrefix
        {
            get => _profileViewNamePrefix;
            // A blank prefix is stored just like the other text fields. CanDrawProfiles tests it
            // with IsNullOrWhiteSpace and disables drawing while it is blank.
            set { _profileViewNamePrefix = value; OnPropertyChanged(nameof(ProfileViewNamePrefix)); if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Field cannot be empty"); }
        }

        public string ProfileViewStartCounter
        {
            get => _profileViewStartCounter;
            set { _profileViewStartCounter = value; OnPropertyChanged(nameof(ProfileViewStartCounter)); if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Field cannot be empty"); }
        }

        private AlignmentItem _selectedAlignmentInGrid;
        /// <summary>
        /// Row currently focused in the alignment grid. It is not read by any command here, because
        /// multi-row commands receive the selected rows as their parameter.
        /// </summary>
        public AlignmentItem SelectedAlignmentInGrid { get => _selectedAlignmentInGrid; set => SetProperty(ref _selectedAlignmentInGrid, value); }

        /// <summary>
        /// Both callbacks are required. The constructor ends by loading the active drawing, so the
        /// collections and style lists are filled before the window first binds to them.
        /// </summary>
        public BatchProfileViewsViewModel(Action hideWindow, Action showWindow)
        {
            _hideWindow = hideWindow ?? throw new ArgumentNullException(nameof(hideWindow));
            _showWindow = showWindow ?? throw new ArgumentNullException(nameof(showWindow));

            // Wire Commands
            DrawProfilesCommand = new RelayCommand(_ => ExecuteDrawProfiles(), _ => CanDrawProfiles());
            // Cancel only hides the window. The loaded data and the user's choices stay in this
            // instance.
            CancelCommand = new RelayCommand(_ => _hideWindow(), _ => true);
            AddAlignmentsCommand = new RelayCommand(_ => ExecuteAddAlignments(), _ => true);
            // Grid commands receive the grid's selected rows as an IList parameter. HasSelection
            // disables them when that parameter is not a list or holds no AlignmentItem.
            RemoveAlignmentCommand = new RelayCommand(p => ExecuteRemoveAlignments(p), p => HasSelection(p));
            CheckAlignmentsCommand = new RelayCommand(p => ExecuteCheckAlignments(p, true), p => HasSelection(p));
            UncheckAlignmentsCommand = new RelayCommand(p => ExecuteCheckAlignments(p, false), p => HasSelection(p));
            // Move up is enabled when at least one selected row is not already at index 0. Move
            // down is enabled when at least one is not already last.
            MoveUpCommand = new RelayCommand(p => ExecuteMoveUp(p), p => ToAlignmentList(p).Count > 0 && ToAlignmentList(p).Any(i => Alignments.IndexOf(i) > 0));
            MoveDownCommand = new RelayCommand(p => ExecuteMoveDown(p), p => ToAlignmentList(p).Count > 0 && ToAlignmentList(p).Any(i => Alignments.IndexOf(i) < Alignments.Count - 1));
            MeasureSpacingXCommand = new RelayCommand(_ => ExecuteMeasureSpacingX(), _ => true);
            MeasureSpacingYCommand = new RelayCommand(_ => ExecuteMeasureSpacingY());

            // Sorting needs at least two alignments to have any effect.
            SortByNameCommand = new RelayCommand(_ => ExecuteSortByName(), _ => Alignments.Count > 1);
            SortByLengthCommand = new RelayCommand(_ => ExecuteSortByLength(), _ => Alignments.Count > 1);

            // Surface style commands
            CheckSurfacesCommand = new RelayCommand(p => ExecuteCheckSurfaces(p, true), p => HasSurfaceSelection(p));
            UncheckSurfacesCommand = new RelayCommand(p => ExecuteCheckSurfaces(p, false), p => HasSurfaceSelection(p));

            // Data loading runs last, after every command exists, because the property changes it
            // raises can make the UI query the commands' CanExecute.
            LoadDocumentData();
        }

        // PUBLIC commands
        public ICommand DrawProfilesCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand AddAlignmentsCommand { get; }
        public ICommand RemoveAlignmentCommand { get; }
        public ICommand CheckAlignmentsCommand { get; }
        public ICommand UncheckAlignmentsCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        public ICommand MeasureSpacingXCommand { get; }
        public ICommand MeasureSpacingYCommand { get; }
        public ICommand CheckSurfacesCommand { get; }
        public ICommand UncheckSurfacesCommand { get; }

        /// <summary>
        /// Gate for the draw command. It requires a checked alignment, both global styles, a
        /// non-blank prefix and a positive integer start counter. In grid mode it also needs
        /// positive spacings and a positive column count, so SpacingX "0" or MaxColumnsPerRow "abc"
        /// disables drawing.
        /// </summary>
        private bool CanDrawProfiles()
        {
            if (!Alignments.Any(a => a.IsSelected) ||
                string.IsNullOrEmpty(SelectedProfileViewStyle) ||
                string.IsNullOrEmpty(SelectedBandSet) ||
                string.IsNullOrWhiteSpace(ProfileViewNamePrefix) ||
                !int.TryParse(ProfileViewStartCounter, out int startCounter) || startCounter <= 0)
            {
                return false;
            }

            // The grid fields are validated only when grid placement is active, so bad spacing
            // text does not block interactive placement.
            if (IsGridPlacement &&
                (!double.TryParse(SpacingX, out double sx) || sx <= 0 || 
                 !double.TryParse(SpacingY, out double sy) || sy <= 0 ||
                 !int.TryParse(MaxColumnsPerRow, out int mc) || mc <= 0))
            {
                return false;
            }

            return true;
        }



        // COMMAND: Draw Profiles
        private void ExecuteDrawProfiles()
        {
            // Without an active document there is nothing to draw into, and the method returns
            // silently.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var database = doc.Database;
            var editor = doc.Editor;

            // Reading CivilApplication.ActiveDocument is a probe. If it throws, the drawing is not
            // usable as a Civil 3D document, so the error is printed and nothing is created.
            try { _ = CivilApplication.ActiveDocument; } catch (Exception ex) { editor.WriteMessage($"\n[BatchProfileViews] Civil 3D document unavailable: {ex.Message}"); return; }

            // Resolve selected styles
            if (!_profileViewStyleIds.TryGetValue(SelectedProfileViewStyle, out var profileViewStyleId) || profileViewStyleId.IsNull)
            {
                // The caches are rebuilt by LoadDocumentData. A name chosen before the style was
                // removed from the drawing is caught here and not passed to the Civil API.
                editor.WriteMessage($"\n[BatchProfileViews] Error: Profile View Style '{SelectedProfileViewStyle}' not found. Aborted.");
                return;
            }

            if (!_bandSetIds.TryGetValue(SelectedBandSet, out var bandSetStyleId) || bandSetStyleId.IsNull)
            {
                editor.WriteMessage($"\n[BatchProfileViews] Error: Band Set '{SelectedBandSet}' not found. Aborted.");
                return;
            }

            // Snapshots are taken before the window hides, so the loop works on a fixed list even
            // if the collections change later.
            var selectedAlignments = Alignments.Where(a => a.IsSelected).ToList();
            var sampledSurfaces = Surfaces.Where(s => s.IsSampled).ToList();

            if (selectedAlignments.Count == 0)
            {
                editor.WriteMessage("\n[BatchProfileViews] No alignments selected. Aborted.");
                return;
            }

            // ---- Create Profile Views ----
            _hideWindow();
            // The window is hidden and the drawing is focused before any prompt, so that GetPoint
            // receives input from the drawing view.
            Utils.SetFocusToDwgView();

            // Placement Calculations
            var currentPoint = Point3d.Origin;

            if (IsGridPlacement)
            {
                // Grid mode asks for a single anchor point. Interactive mode skips this and
                // prompts once per alignment inside the loop.
                var ppo = new PromptPointOptions("\nSpecify start point for first Profile View: ");
                var ppr = editor.GetPoint(ppo);
                if (ppr.Status != PromptStatus.OK)
                {
                    editor.WriteMessage("\n[BatchProfileViews] Grid start point cancelled. Aborted.");
                    // A cancelled anchor pick ends the command before anything is created, and the
                    // dialog comes back.
                    _showWindow();
                    return;
                }
                currentPoint = ppr.Value;
            }

            // Counters
            int totalCreated = 0;
            int totalFailed = 0;
            int totalProfilesCreated = 0;
            int totalProfilesFailed = 0;

            // The fallback of 1 only matters if the text became invalid after CanDrawProfiles ran.
            // The counter is shared by the whole batch and is not reset for each alignment.
            var profileViewStartCounter = int.TryParse(ProfileViewStartCounter, out var startCounter) ? startCounter : 1;

            // The -1 values are placeholders used only in interactive mode, where these
            // coordinates are never read.
            double baseX = -1, currentX = -1, currentY = -1;
            if (IsGridPlacement)
            {
                baseX = currentPoint.X;
                currentX = baseX;
                currentY = currentPoint.Y;
            }

            // Number of views placed in the current grid row. It is compared with MaxColumnsPerRow
            // before each placement.
            int columnCounter = 0;

            using (var progressMeter = new ProgressMeter())
            {
                progressMeter.Start("Drawing Profile Views...");
                // One meter step per checked alignment, taken after each alignment whether it
                // succeeded or failed.
                progressMeter.SetLimit(selectedAlignments.Count);

                foreach (var alignment in selectedAlignments)
                {
                    Point3d insertPt;
                    if (IsGridPlacement)
                    {
                        // Check if new row is needed
                        if (int.TryParse(MaxColumnsPerRow, out int maxCols) && columnCounter >= maxCols)
                        {
                            columnCounter = 0;
                            currentX = baseX;
                            if (double.TryParse(SpacingY, out double sy))
                            {
                                currentY -= sy;
                            }
                        }
                        insertPt = new Point3d(currentX, currentY, 0);
                    }
                    else
                    {
                        // The window is hidden again on each pass. The call repeats the one made
                        // before the loop.
                        _hideWindow();
                        Utils.SetFocusToDwgView();

                        var ppo = new PromptPointOptions($"\nSpecify insertion point for [{alignment.Name}]: ");
                        var ppr = editor.GetPoint(ppo);
                        if (ppr.Status != PromptStatus.OK)
                        {
                            // Cancelling one insertion point ends the whole batch without a
                            // summary. Views committed for earlier alignments stay in the drawing.
                            progressMeter.Stop(); _showWindow(); return;
                        }
                        insertPt = ppr.Value;
                    }

                    // ---- Wrap Civil API in try/catch so one failure (locked layer, event error) ----
                    // doesn't kill the rest of the batch.
                    try
                    {
                        // Each alignment gets its own document lock and transaction. If anything
                        // below throws, the uncommitted transaction is disposed and aborted, which
                        // discards only this alignment's view and profiles.
                        using (doc.LockDocument())
                        {
                            using (var tr = database.TransactionManager.StartTransaction())
                            {
                                // Create profile view
                                bool viewCreated = false;
                                ObjectId pvId = ObjectId.Null;
                                int viewRetry = 0;
                                // Name collisions are retried with the next counter value, up to
                                // 1000 times per alignment. Any other creation error is rethrown
                                // and handled by the outer catch for this alignment.
                                while (!viewCreated && viewRetry < 1000)
                                {
                                    // With the default prefix, an alignment "Road A" and counter 3
                                    // give "Road A-PV-3". Because the counter keeps rising across
                                    // alignments, the next alignment "Road B" gets "Road B-PV-4".
                                    string pvName = $"{ProfileViewNamePrefix.Replace("<[Alignment Name]>", alignment.Name)}{profileViewStartCounter}";
                                    try
                                    {
                                        // Creates the view for the alignment at insertPt with the
                                        // chosen band set and profile view style, and returns the
                                        // new view's ObjectId.
                                        pvId = ProfileView.Create(alignment.Id, insertPt, pvName, bandSetStyleId, profileViewStyleId);
                                        viewCreated = true;
                                        profileViewStartCounter++;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Name clashes are recognised only by the words
                                        // "Duplicate" or "exists" in the exception message,
                                        // ignoring case.
                                        if (ex.Message.IndexOf("Duplicate", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("exists", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            profileViewStartCounter++;
                                            viewRetry++;
                                        }
                                        else throw new InvalidOperationException(ex.Message, ex);
                                    }
                                }

                                // Reached only after 1000 clashing names. The exception sends this
                                // alignment to the outer catch, where it is reported and counted
                                // as failed.
                                if (!viewCreated) throw new InvalidOperationException($"Could not generate a unique Profile View name for alignment '{alignment.Name}' after {1000} retries.");

                                // The view is opened for write here because its bottom bands are
                                // edited after the surface profiles exist.
                                var profileView = tr.GetObject(pvId, OpenMode.ForWrite) as ProfileView;
                                totalCreated++;

                                // Create surface profiles with per-profile styles/label sets
                                var createdProfileIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

                                foreach (var surface in sampledSurfaces)
                                {
                                    // Resolve per-surface style from the user's selection
                                    var profStyleName = surface.SelectedProfileStyle?.Trim() ?? string.Empty;
                                    // Text not found in the cache, including a blank choice that
                                    // has become the empty string, skips this surface and counts
                                    // one skipped profile. The view itself is still created.
                                    if (!_profileStyleIds.TryGetValue(profStyleName, out var profileStyleId) || profileStyleId.IsNull)
                                    {
                                        totalProfilesFailed++; continue;
                                    }

                                    var labelName = surface.SelectedLabelSet?.Trim() ?? string.Empty;
                                    if (!_profileLabelSetIds.TryGetValue(labelName, out var profileLabelSetId) || profileLabelSetId.IsNull)
                                    {
                                        totalProfilesFailed++; continue;
                                    }

                                    // A surface "EG" on alignment "Road A" expects a profile named
                                    // "EG - Road A". Only a profile with exactly that name,
                                    // ignoring case, counts as existing.
                                    var expectedProfileName = $"{surface.Name} - {alignment.Name}";
                                    var existingProfileId = ObjectId.Null;
                                    var existingProfileType = default(ProfileType);

                                    // Check the alignment's own profiles for an existing one with the same name
                                    var alignTmp = tr.GetObject(alignment.Id, OpenMode.ForRead) as Alignment;
                                    if (alignTmp != null)
                                    {
                                        foreach (ObjectId pId in alignTmp.GetProfileIds())
                                        {
                                            if (tr.GetObject(pId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Profile p && p.Name.Equals(expectedProfileName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                existingProfileId = pId; existingProfileType = p.ProfileType;
                                                break;
                                            }
                                        }
                                    }

                                    if (!existingProfileId.IsNull)
                                    {
                                        // A clash is replaced only when overwrite is on and the
                                        // existing profile is of type EG. Any other clash, such as
                                        // a design profile, is counted as skipped and left alone.
                                        if (!OverwriteExistingProfiles || existingProfileType != ProfileType.EG)
                                        {
                                            totalProfilesFailed++; continue;
                                        }
                                        // The erase happens inside the alignment's transaction. If
                                        // it throws, the surface is counted as skipped and the
                                        // existing profile is kept.
                                        try { (tr.GetObject(existingProfileId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Profile)?.Erase(); }
                                        catch (Exception) { totalProfilesFailed++; continue; }
                                    }

                                    // Create with unique retry
                                    bool surfaceProfileCreated = false;
                                    var createdSurfaceProfileId = ObjectId.Null;
                                    int profRetry = 1;
                                    string currentProfName = expectedProfileName;
                                    // The first attempt uses the plain name, and each clash
                                    // appends a number: "EG - Road A", then "EG - Road A (1)", "EG
                                    // - Road A (2)", and so on. The loop stops once profRetry
                                    // reaches 100.
                                    while (!surfaceProfileCreated && profRetry < 100)
                                    {
                                        try
                                        {
                                            // The profile is created on the drawing's current
                                            // layer with the surface's chosen style and label set.
                                            createdSurfaceProfileId = Autodesk.Civil.DatabaseServices.Profile.CreateFromSurface(currentProfName, alignment.Id, surface.Id, database.Clayer, profileStyleId, profileLabelSetId);
                                            surfaceProfileCreated = true;
                                            totalProfilesCreated++;
                                            // Label groups for the new profile are added to this
                                            // alignment's view, following the items of the label
                                            // set style.
                                            ApplyLabelSet(tr, pvId, createdSurfaceProfileId, profileLabelSetId);
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message.IndexOf("Duplicate", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("exists", StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                currentProfName = $"{expectedProfileName} ({profRetry})";
                                                profRetry++;
                                            }
                                            else
                                            {
                                                totalProfilesFailed++; break;
                                            }
                                        }
                                    }

                                    // A replaced profile whose successor could not be created is restored.
                                    if (!surfaceProfileCreated && !existingProfileId.IsNull)
                                        (tr.GetObject(existingProfileId, OpenMode.ForWrite, true) as Autodesk.Civil.DatabaseServices.Profile)?.Erase(false);

                                    if (surfaceProfileCreated && !createdSurfaceProfileId.IsNull)
                                    {
                                        // The surface name is the key because BandMappings stores
                                        // surface names, not ids. If two surfaces share a name,
                                        // the later one replaces the earlier entry.
                                        var surfKey = surface.Name ?? "Unknown";
                                        createdProfileIds[surfKey] = createdSurfaceProfileId;
                                    }
                                }

                                // Band set assignment
                                if (profileView != null && createdProfileIds.Count > 0)
                                {
                                    // Bands are paired with BandMappings by position. Both come
                                    // from the bottom items of the same band set, so index i
                                    // refers to the same band. Extra bands with no mapping keep
                                    // their default profiles.
                                    var bottomBands = profileView.Bands.GetBottomBandItems();
                                    for (int i = 0; i < bottomBands.Count; i++)
                                    {
                                        if (i >= BandMappings.Count) break;
                                        var mapping = BandMappings[i];
                                        // A mapping whose surface produced no profile in this view
                                        // leaves that band slot unchanged. A failure on a single
                                        // band is ignored so the other bands still get their
                                        // profiles.
                                        if (mapping.SelectedProfile1Surface != null && createdProfileIds.TryGetValue(mapping.SelectedProfile1Surface, out var p1Id))
                                        { try { bottomBands[i].Profile1Id = p1Id; } catch { } }
                                        if (mapping.SelectedProfile2Surface != null && createdProfileIds.TryGetValue(mapping.SelectedProfile2Surface, out var p2Id))
                                        { try { bottomBands[i].Profile2Id = p2Id; } catch { } }
                                    }
                                    // The edited band items are written back to the view. A
                                    // failure here leaves the view and its profiles in place
                                    // without the band assignments.
                                    try { profileView.Bands.SetBottomBandItems(bottomBands); } catch (Exception) { }
                                }

                                if (IsGridPlacement)
                                {
                                    // Advance current position in same transaction
                                    if (double.TryParse(SpacingX, out double spX))
                                    {
                                        // The next column starts after the alignment's length plus
                                        // SpacingX. An alignment 500 long with SpacingX 100 moves
                                        // X from 0 to 600. An alignment that fails before this
                                        // point does not move the position, so the next view uses
                                        // the same spot.
                                        currentX += alignment.Length + spX;
                                    }
                                    columnCounter++;
                                }

                                // Committing makes this alignment's view, profiles, labels and
                                // band assignments permanent together.
                                tr.Commit();
                            }
                        } // UnlockDocument
                    }
                    catch (Exception exAlign)
                    {
                        // One failed alignment is reported and counted, and the loop continues
                        // with the next one.
                        editor.WriteMessage($"\n[BatchProfileViews] ERROR on Alignment '{alignment.Name}': {exAlign.Message}");
                        totalFailed++;
                    }

                    progressMeter.MeterProgress();
                }

                progressMeter.Stop();
            } // ProgressMeter implements IDisposable

            // The dialog comes back before the summary is printed, and the band list is then
            // rebuilt from the current band set.
            _showWindow();

            // Refresh the band mappings
            UpdateBandMappings();

            editor.WriteMessage($"\n[BatchProfileViews] Complete — " +
                                $"{totalCreated} Profile View(s) created, {totalFailed} skipped. " +
                                $"{totalProfilesCreated} surface profile(s) added, {totalProfilesFailed} skipped.");
        }


        // COMMAND: Add Alignments
        private void ExecuteAddAlignments()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var database = doc.Database;
            var editor = doc.Editor;

            _hideWindow();
            // The filter uses the DXF entity type name so that only Civil 3D alignments can be
            // picked.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "AECC_ALIGNMENT") });
            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Alignments to add: ",
                MessageForRemoval = "\nRemove from selection: ",
                AllowDuplicates = false
            };
            var result = editor.GetSelection(options, filter);

            if (result.Status == PromptStatus.OK)
            {
                // This set holds the ids already listed. Add returns false for ids already listed
                // or picked twice in this selection, so each alignment appears only once.
                var existing = new HashSet<ObjectId>(Alignments.Select(a => a.Id));
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    foreach (var id in result.Value.GetObjectIds())
                    {
                        if (!existing.Add(id)) continue;
                        // Newly added alignments start checked. Ids that do not open as an
                        // Alignment are skipped, but they remain in the set.
                        if (tr.GetObject(id, OpenMode.ForRead) is Alignment align)
                        {
                            Alignments.Add(new AlignmentItem
                            {
                                Id = id,
                                Name = align.Name,
                                Length = align.Length,
                                IsSelected = true
                            });
                        }
                    }
                    tr.Commit();
                }
                UpdateSelectedCounts();
            }
            // The window is shown again whether the selection succeeded or was cancelled.
            _showWindow();
        }

        // COMMON GRID COMMANDS
        private static List<AlignmentItem> ToAlignmentList(object parameter)
        {
            // Converts a grid's selected-items parameter into alignment rows. Anything that is not
            // a list gives an empty list, which disables the commands that depend on it.
            return parameter is System.Collections.IList list
                ? list.OfType<AlignmentItem>().ToList()
                : new List<AlignmentItem>();
        }

        private bool HasSelection(object parameter) => ToAlignmentList(parameter).Count > 0;

        private void ExecuteRemoveAlignments(object parameter)
        {
            // Removed rows are only taken out of the dialog. The alignments in the drawing are not
            // touched.
            foreach (var item in ToAlignmentList(parameter)) Alignments.Remove(item);
            UpdateSelectedCounts();
        }

        private void ExecuteCheckAlignments(object parameter, bool check)
        {
            // Checks or unchecks every selected row at once, then refreshes the count shown to the
            // user.
            foreach (var item in ToAlignmentList(parameter)) item.IsSelected = check;
            UpdateSelectedCounts();
        }

        /// <summary>
        /// Moves each selected row up by one, leaving unselected rows in their order. Rows are
        /// handled from the top down, and a row is not moved when the one above it is also
        /// selected. For [A,B,C,D] with B and C selected the result is [B,C,A,D]. With A and B
        /// selected nothing moves.
        /// </summary>
        private void ExecuteMoveUp(object parameter)
        {
            var selected = ToAlignmentList(parameter);
            var selectedSet = new HashSet<AlignmentItem>(selected);
            foreach (var item in selected.OrderBy(i => Alignments.IndexOf(i)))
            {
                var idx = Alignments.IndexOf(item);
                if (idx > 0 && !selectedSet.Contains(Alignments[idx - 1]))
                    Alignments.Move(idx, idx - 1);
            }
        }

        /// <summary>
        /// Mirror of the move up command. Rows are handled from the bottom up, so a selected block
        /// that is already at the end stays where it is and a block elsewhere moves down as one
        /// unit.
        /// </summary>
        private void ExecuteMoveDown(object parameter)
        {
            var selected = ToAlignmentList(parameter);
            var selectedSet = new HashSet<AlignmentItem>(selected);
            foreach (var item in selected.OrderByDescending(i => Alignments.IndexOf(i)))
            {
                var idx = Alignments.IndexOf(item);
                if (idx < Alignments.Count - 1 && !selectedSet.Contains(Alignments[idx + 1]))
                    Alignments.Move(idx, idx + 1);
            }
        }


        // GRID SPACING MEASURE
        private void ExecuteMeasureSpacingX()
        {
            // Hides the window so the user can pick two points. The picked distance replaces
            // SpacingX only when the prompt succeeds.
            _hideWindow();
            Utils.SetFocusToDwgView();
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { _showWindow(); return; }
            var res = doc.Editor.GetDistance("\nSpecify X spacing (pick two points): ");
            // The distance is rounded to three decimals, so 12.34567 becomes "12.346". It is
            // formatted with the current culture, which matches the parsing in CanDrawProfiles.
            if (res.Status == PromptStatus.OK) SpacingX = Math.Round(res.Value, 3).ToString();
            _showWindow();
        }

        private void ExecuteMeasureSpacingY()
        {
            _hideWindow();
            Utils.SetFocusToDwgView();
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { _showWindow(); return; }
            var res = doc.Editor.GetDistance("\nSpecify Y spacing (pick two points): ");
            // Same as the X measurement. A cancelled pick leaves SpacingY unchanged, and the
            // window is shown in every case.
            if (res.Status == PromptStatus.OK) SpacingY = Math.Round(res.Value, 3).ToString();
            _showWindow();
        }



        // DATA LOADING / REFRESH — preserves user selections
        public void LoadDocumentData()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var database = doc.Database;
            // The same Civil 3D probe as in ExecuteDrawProfiles. On failure the collections keep
            // their previous contents, because nothing has been cleared yet.
            try { _ = CivilApplication.ActiveDocument; } catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Civil 3D document unavailable: {ex.Message}"); return; }

            // Cache selections as primitives before the collections are cleared
            var cachedAlignmentSelection = Alignments.ToDictionary(a => a.Id, a => a.IsSelected);
            // Each surface's sampled flag and its two dropdown choices are stored as plain values
            // keyed by id, so they survive when the style lists are rebuilt.
            var cachedSurfaceState = Surfaces.ToDictionary(
                s => s.Id,
                s => (s.IsSampled, s.SelectedProfileStyle, s.SelectedLabelSet)
            );
            var cachedProfileViewStyle = SelectedProfileViewStyle;
            var cachedBandSet = SelectedBandSet;

            // Clear combos 
            AvailableProfileViewStyles.Clear();
            AvailableBandSets.Clear();
            _profileStyleNames.Clear();
            _profileLabelSetNames.Clear();
            _profileViewStyleIds.Clear();
            _bandSetIds.Clear();
            _profileStyleIds.Clear();
            _profileLabelSetIds.Clear();

            // Read ALL data into local variables INSIDE the transaction, then sync collections outside.
            var documentAlignments = new List<(ObjectId Id, string Name, double Length)>();
            var documentSurfaces   = new List<(ObjectId Id, string Name)>();
            
            using (var tr = database.TransactionManager.StartTransaction())
            {
                    
                    // Alignments
                    try
                    {
                        foreach (var id in CivilApplication.ActiveDocument.GetAlignmentIds())
                        {
                            // Erased ids and objects that do not open as an Alignment are skipped.
                            // An exception during the loop ends only the alignment part and prints
                            // a warning.
                            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Alignment align || align.IsErased) continue;
                            documentAlignments.Add((align.ObjectId, align.Name, align.Length));
                        }
                    }
                    catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Warning: Could not load Alignments: {ex.Message}"); }

                    // Surfaces
                    try
                    {
                        foreach (var id in CivilApplication.ActiveDocument.GetSurfaceIds())
                        {
                            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Surface surface || surface.IsErased) continue;
                            // Only TIN and grid surfaces are offered. Other kinds of surface are
                            // read but left out of the list.
                            if (surface is TinSurface || surface is GridSurface) 
                                documentSurfaces.Add((id, surface.Name));
                        }
                    }
                    catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Warning: Could not load Surfaces: {ex.Message}"); }

                    // Styles
                    try
                    {
                        foreach (ObjectId id in CivilApplication.ActiveDocument.Styles.ProfileViewStyles)
                            if (tr.GetObject(id, OpenMode.ForRead) is ProfileViewStyle s) 
                            {
                                // The dictionary indexer keeps the last id when two names match
                                // ignoring case, while the visible list keeps both names.
                                _profileViewStyleIds[s.Name] = id;
                                AvailableProfileViewStyles.Add(s.Name);
                            }
                    }
                    catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Warning: Could not load Profile View Styles: {ex.Message}"); }
                    
                    try
                    {
                        foreach (ObjectId id in CivilApplication.ActiveDocument.Styles.ProfileStyles)
                            if (tr.GetObject(id, OpenMode.ForRead) is ProfileStyle s) 
                            { 
                                _profileStyleIds[s.Name] = id; 
                                _profileStyleNames.Add(s.Name); 
                            }
                    }
                    catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Warning: Could not load Profile Styles: {ex.Message}"); }

                    try
                    {
                        // Profile label sets are reached through the LabelSetStyles collection
                        // rather than directly from the styles root.
                        foreach (ObjectId id in CivilApplication.ActiveDocument.Styles.LabelSetStyles.ProfileLabelSetStyles)
                            if (tr.GetObject(id, OpenMode.ForRead) is ProfileLabelSetStyle s) 
                            { 
                                _profileLabelSetIds[s.Name] = id; 
                                _profileLabelSetNames.Add(s.Name); 
                            }
                    }
                    catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Warning: Could not load Profile Label Set Styles: {ex.Message}"); }

                    try
                    {
                        // Band sets fill both the id cache and the visible list. The visible list
                        // is what the restored selection below is checked against.
                        foreach (ObjectId id in CivilApplication.ActiveDocument.Styles.ProfileViewBandSetStyles)
                            if (tr.GetObject(id, OpenMode.ForRead) is ProfileViewBandSetStyle bs) 
                            {
                                _bandSetIds[bs.Name] = id; 
                                AvailableBandSets.Add(bs.Name);
                            }
                    }
                    catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Warning: Could not load Band Set Styles: {ex.Message}"); }

                    // Everything above only reads the drawing. The commit closes the transaction
                    // without changing any data.
                    tr.Commit();
            }
            // Sync collections outside the transaction
            SyncAlignmentsFromDocument(documentAlignments, cachedAlignmentSelection);
            SyncSurfacesFromDocument(documentSurfaces, cachedSurfaceState);

            // Restore cached global selections OR set the first item as default
            RestoreGlobalStyleSelection(cachedProfileViewStyle, cachedBandSet);

            // The band list is rebuilt here explicitly, because RestoreGlobalStyleSelection sets
            // the band set without going through its setter.
            UpdateBandMappings();
            UpdateSelectedCounts();
        }

        /// <summary>
        /// Updates Alignments in place instead of clearing it, so the existing rows keep their
        /// order and check state. Rows whose id is no longer in the drawing are removed, and the
        /// remaining rows take the current name and length.
        /// </summary>
        private void SyncAlignmentsFromDocument(
            List<(ObjectId Id, string Name, double Length)> documentAlignments,
            Dictionary<ObjectId, bool> cachedSelection)
        {
            var documentById = documentAlignments.ToDictionary(a => a.Id, a => a);
            var documentIds = new HashSet<ObjectId>(documentById.Keys);

            // The loop runs backwards so that RemoveAt does not shift the indexes still to be
            // visited.
            for (int i = Alignments.Count - 1; i >= 0; i--)
            {
                var id = Alignments[i].Id;
                if (!documentIds.Contains(id))
                    Alignments.RemoveAt(i);
            }

            foreach (var item in Alignments)
            {
                if (!documentById.TryGetValue(item.Id, out var entry)) continue;
                item.Name = entry.Name;
                item.Length = entry.Length;
            }

            var trackedIds = new HashSet<ObjectId>(Alignments.Select(a => a.Id));
            foreach (var entry in documentAlignments)
            {
                if (trackedIds.Contains(entry.Id)) continue;
                // New alignments use the cached check state when one exists and are checked by
                // default otherwise. Rows that were already listed keep their own IsSelected.
                bool wasSelected = cachedSelection.TryGetValue(entry.Id, out var prev) ? prev : true;
                Alignments.Add(new AlignmentItem
                {
                    Id         = entry.Id,
                    Name       = entry.Name,
                    Length     = entry.Length,
                    IsSelected = wasSelected
                });
            }
        }

        /// <summary>
        /// Same in-place update for surfaces. Stale surfaces are removed and the remaining ones are
        /// renamed. Every surface, old or new, has its style dropdowns refilled from the freshly
        /// loaded name lists.
        /// </summary>
        private void SyncSurfacesFromDocument(
            List<(ObjectId Id, string Name)> documentSurfaces,
            Dictionary<ObjectId, (bool IsSampled, string Profile, string LabelSet)> cachedState)
        {
            var documentById = documentSurfaces.ToDictionary(s => s.Id, s => s);
            var documentIds = new HashSet<ObjectId>(documentById.Keys);

            for (int i = Surfaces.Count - 1; i >= 0; i--)
            {
                var id = Surfaces[i].Id;
                if (!documentIds.Contains(id))
                    Surfaces.RemoveAt(i);
            }

            foreach (var surface in Surfaces)
            {
                if (documentById.TryGetValue(surface.Id, out var entry))
                    surface.Name = entry.Name;

                // An id with no cached state passes the default tuple, whose null names make the
                // dropdowns fall back to their default choices.
                RefreshSurfaceStyleDropdowns(surface, cachedState.TryGetValue(surface.Id, out var state) ? state : default);
            }

            var trackedIds = new HashSet<ObjectId>(Surfaces.Select(s => s.Id));
            foreach (var entry in documentSurfaces)
            {
                if (trackedIds.Contains(entry.Id)) continue;

                // A newly found surface is sampled by default unless a cached state says
                // otherwise.
                bool wasSampled = cachedState.TryGetValue(entry.Id, out var prev) ? prev.IsSampled : true;
                var newItem = new SurfaceItem { Id = entry.Id, Name = entry.Name, IsSampled = wasSampled };
                RefreshSurfaceStyleDropdowns(newItem, cachedState.TryGetValue(entry.Id, out var st) ? st : default);
                Surfaces.Add(newItem);
            }
        }

        /// <summary>
        /// Refills one surface's dropdowns from the cached name lists. A previous choice is kept
        /// only if that name still exists exactly. Otherwise the profile style defaults to the
        /// first entry, and the label set defaults to "_No Labels" if present or else the first
        /// entry.
        /// </summary>
        private void RefreshSurfaceStyleDropdowns(SurfaceItem surface,
                                                  (bool IsSampled, string Profile, string LabelSet) cachedState)
        {
            // Refresh profile style combo from cached name list (no DBObject needed)
            surface.AvailableProfileStyles.Clear();
            foreach (var name in _profileStyleNames)
                surface.AvailableProfileStyles.Add(name);

            surface.AvailableLabelSets.Clear();
            foreach (var name in _profileLabelSetNames)
                surface.AvailableLabelSets.Add(name);

            // Restore cached selection, else default to first
            if (!string.IsNullOrEmpty(cachedState.Profile) && surface.AvailableProfileStyles.Contains(cachedState.Profile))
                surface.SelectedProfileStyle = cachedState.Profile;
            else if (surface.AvailableProfileStyles.Count > 0)
                surface.SelectedProfileStyle = surface.AvailableProfileStyles[0];

            // When no label set names are loaded, the label set choice is left as it was.
            // ExecuteDrawProfiles then skips any surface whose name is not found in the cache.
            if (!string.IsNullOrEmpty(cachedState.LabelSet) && surface.AvailableLabelSets.Contains(cachedState.LabelSet))
                surface.SelectedLabelSet = cachedState.LabelSet;
            else if (surface.AvailableLabelSets.Count > 0)
            {
                // Default to "_No Labels" if present, else first
                surface.SelectedLabelSet = surface.AvailableLabelSets.FirstOrDefault(n =>
                    string.Equals(n, "_No Labels", StringComparison.OrdinalIgnoreCase))
                    ?? surface.AvailableLabelSets[0];
            }
        }

        /// <summary>
        /// The profile view style goes through its setter. The band set is assigned through its
        /// field with a manual notification, and LoadDocumentData calls UpdateBandMappings itself
        /// afterwards.
        /// </summary>
        private void RestoreGlobalStyleSelection(string? cachedProfileViewStyle, string? cachedBandSet)
        {
            // Contains compares exactly, unlike the case-insensitive dictionaries, so a cached
            // name that differs only in case falls back to the first style.
            if (!string.IsNullOrEmpty(cachedProfileViewStyle) && AvailableProfileViewStyles.Contains(cachedProfileViewStyle))
                SelectedProfileViewStyle = cachedProfileViewStyle;
            else if (AvailableProfileViewStyles.Count > 0)
                SelectedProfileViewStyle = AvailableProfileViewStyles[0];

            if (!string.IsNullOrEmpty(cachedBandSet) && AvailableBandSets.Contains(cachedBandSet))
            {
                _selectedBandSet = cachedBandSet;  // bypass property setter to avoid extra DB roundtrip
                OnPropertyChanged(nameof(SelectedBandSet));
            }
            else if (AvailableBandSets.Count > 0)
            {
                _selectedBandSet = AvailableBandSets[0];
                OnPropertyChanged(nameof(SelectedBandSet));
            }
        }


        /// <summary>
        /// Natural-order name sort whose direction flips on each call. Ascending order puts "A2"
        /// before "A10".
        /// </summary>
        private void ExecuteSortByName()
        {
            _isNameSortedAscending = !_isNameSortedAscending;
            var sorted = _isNameSortedAscending
                ? Alignments.OrderBy(a => a.Name, Comparer<string>.Create((x, y) => StrCmpLogicalW(x, y))).ToList()
                : Alignments.OrderByDescending(a => a.Name, Comparer<string>.Create((x, y) => StrCmpLogicalW(x, y))).ToList();
            RebuildAlignments(sorted);
        }

        /// <summary>
        /// Length sort using the stored lengths, which LoadDocumentData refreshes and the add
        /// command sets. Like the name sort, its direction flips on each call.
        /// </summary>
        private void ExecuteSortByLength()
        {
            _isLengthSortedAscending = !_isLengthSortedAscending;
            var sorted = _isLengthSortedAscending
                ? Alignments.OrderBy(a => a.Length).ToList()
                : Alignments.OrderByDescending(a => a.Length).ToList();
            RebuildAlignments(sorted);
        }

        /// <summary>
        /// The collection is cleared and refilled with the same item instances, so the check states
        /// and the underlying ids are kept.
        /// </summary>
        private void RebuildAlignments(List<AlignmentItem> sortedItems)
        {
            Alignments.Clear();
            foreach (var item in sortedItems) Alignments.Add(item);
        }

        // SURFACE STYLE COMMONS
        private static List<SurfaceItem> ToSurfaceList(object parameter)
        {
            // Surface counterpart of ToAlignmentList. Anything that is not a list gives an empty
            // list and disables the surface commands.
            return parameter is System.Collections.IList list
                ? list.OfType<SurfaceItem>().ToList()
                : new List<SurfaceItem>();
        }

        private bool HasSurfaceSelection(object parameter) => ToSurfaceList(parameter).Count > 0;

        private void ExecuteCheckSurfaces(object parameter, bool check)
        {
            // Sets the sampled flag on every selected surface row and refreshes the count shown to
            // the user.
            foreach (var item in ToSurfaceList(parameter)) item.IsSampled = check;
            UpdateSelectedCounts();
        }


        // LABEL SET COPY (post-creation) — preserves label increment, label style, anchor
        private void ApplyLabelSet(Transaction tr, ObjectId profileViewId, ObjectId profileId, ObjectId labelSetId)
        {
            // With any null id there is nothing to attach to or copy from, so no labels are added.
            if (labelSetId.IsNull || profileViewId.IsNull || profileId.IsNull) return;

            var labelSet = tr.GetObject(labelSetId, OpenMode.ForRead) as ProfileLabelSetStyle;
            if (labelSet == null) return;

            for (int i = labelSet.Count - 1; i >= 0; i--)
            {
                var ls = labelSet[i];
                // Items without a label style cannot create a group and are skipped.
                if (ls == null || ls.LabelStyleId.IsNull) continue;

                // ---- Read INCREMENT from label set item ----
                double tempIncrement = 0.0;
                try
                {
                    // Increment is read by reflection and stays 0 when the property is missing or
                    // unreadable. A value of 0 or less leads to the defaults below.
                    var incProp = ls.GetType().GetProperty("Increment");
                    if (incProp != null)
                    {
                        var incVal = incProp.GetValue(ls);
                        if (incVal != null) tempIncrement = Convert.ToDouble(incVal);
                    }
                }
                catch (Exception) { }

                ObjectId newGroupId = ObjectId.Null;

                try
                {
                    // The group type follows the item's label style type. Types not listed here
                    // leave newGroupId null, so no group is created for them.
                    switch (ls.LabelStyleType)
                    {
                        case LabelStyleType.ProfileMajorStation:
                            // Major station labels use the item's increment, or 20 when it is 0 or
                            // less. Minor station labels fall back to 10 instead.
                            newGroupId = ProfileStationLabelGroup.CreateMajor(profileViewId, profileId, ls.LabelStyleId, tempIncrement > 0 ? tempIncrement : 20.0);
                            break;
                        case LabelStyleType.ProfileMinorStation:
                            newGroupId = ProfileStationLabelGroup.Create(profileViewId, profileId, ls.LabelStyleId, tempIncrement > 0 ? tempIncrement : 10.0);
                            break;
                        case LabelStyleType.ProfileHorizontalGeometryPoint:
                            newGroupId = ProfileHorizontalGeometryPointLabelGroup.Create(profileViewId, profileId, ls.LabelStyleId);
                            break;
                        case LabelStyleType.ProfileLine:
                            newGroupId = ProfileLineLabelGroup.Create(profileViewId, profileId, ls.LabelStyleId);
                            break;
                        case LabelStyleType.ProfileSagCurve:
                            newGroupId = ProfileSagCurveLabelGroup.Create(profileViewId, profileId, ls.LabelStyleId);
                            break;
                        case LabelStyleType.ProfileCrestCurve:
                            newGroupId = ProfileCrestCurveLabelGroup.Create(profileViewId, profileId, ls.LabelStyleId);
                            break;
                        case LabelStyleType.ProfileGradeBreak:
                            newGroupId = ProfilePVILabelGroup.Create(profileViewId, profileId, ls.LabelStyleId);
                            break;
                    }

                    if (!newGroupId.IsNull)
                    {
                        // The new group is opened for write within the caller's transaction, so
                        // its settings are committed or discarded together with the profile view.
                        if (tr.GetObject(newGroupId, OpenMode.ForWrite) is ProfileLabelGroup lg)
                        {
                            // Respect the template's anchor preset
                            try
                            {
                                // Anchor settings are copied from the template item. If either
                                // assignment throws, the group keeps its own defaults.
                                lg.DefaultDimensionAnchorOption = ls.DimensionAnchorOption;
                                lg.DefaultDimensionAnchorValue  = ls.DimensionAnchorValue;
                            }
                            catch (Exception) { }

                            // Geometry point label selection
                            if (lg is ProfileHorizontalGeometryPointLabelGroup geoGroup)
                            {
                                try
                                {
                                    // Every geometry point is unselected first, and then only the
                                    // points marked in the template are selected again. Points
                                    // missing from the template's map stay unselected.
                                    var pointOptions = geoGroup.GetGeometryPointsOptions();
                                    var labeled = ls.GetLabeledAlignmentGeometryPoints();
                                    pointOptions.UnSelectAll();
                                    foreach (var kvp in labeled)
                                        pointOptions[kvp.Key].Selected = kvp.Value;
                                    geoGroup.SetGeometryPointsOptions(pointOptions);
                                }
                                catch (Exception) { }
                            }

                            // Copy inherited label properties via reflection (weeding, stagger, etc.)
                            TransferLabelSetProperties(ls, lg);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Copies the weeding and stagger values by name from the label set item to the new group.
        /// A property is copied only when both sides have it and the target is writable. A failure
        /// on one property does not stop the others.
        /// </summary>
        private void TransferLabelSetProperties(ProfileLabelSetItem sourceItem, ProfileLabelGroup targetGroup)
        {
            var sourceType = sourceItem.GetType();
            var targetType = targetGroup.GetType();

            string[] propNames = { "Weeding", "StaggerLabel", "StaggerLine1Height", "StaggerLine2Height" };

            foreach (var pName in propNames)
            {
                try
                {
                    var sProp = sourceType.GetProperty(pName);
                    var tProp = targetType.GetProperty(pName);
                    if (sProp != null && tProp != null && tProp.CanWrite)
                    {
                        var val = sProp.GetValue(sourceItem);
                        tProp.SetValue(targetGroup, val);
                    }
                }
                catch (Exception) { }
            }
        }


        /// <summary>
        /// Rebuilds BandMappings from the bottom bands of the selected band set, reading the band
        /// set by name from the drawing. Surface choices are carried over by band name when the
        /// surface still exists, ignoring case. Otherwise the first surface becomes Profile 1, and
        /// the second surface, or the first again if there is only one, becomes Profile 2.
        /// </summary>
        private void UpdateBandMappings()
        {
            var cachedSelections = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in BandMappings)
                if (m.BandName != null) cachedSelections[m.BandName] = (m.SelectedProfile1Surface, m.SelectedProfile2Surface);
            // The list is cleared before the early returns, so an empty band set choice or a
            // missing document leaves no bands mapped.
            BandMappings.Clear();

            if (string.IsNullOrEmpty(SelectedBandSet)) return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var surfaceNames = Surfaces.Select(s => s.Name).ToList();
            // Names of the surfaces currently listed. A carried-over choice is kept only if it is
            // still one of these names.
            var knownNames   = new HashSet<string>(surfaceNames, StringComparer.OrdinalIgnoreCase);

            try
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var civDoc = CivilDocument.GetCivilDocument(doc.Database);
                    ObjectId bandSetId = ObjectId.Null;

                    // The band set is looked up by name in the drawing's band set styles. If the
                    // name is not found, the mapping list stays empty.
                    if (civDoc.Styles.ProfileViewBandSetStyles.Contains(SelectedBandSet))
                        bandSetId = civDoc.Styles.ProfileViewBandSetStyles[SelectedBandSet];

                    if (!bandSetId.IsNull && tr.GetObject(bandSetId, OpenMode.ForRead) is ProfileViewBandSetStyle bandSetStyle)
                    {
                        foreach (var bandSetItem in bandSetStyle.GetBottomBandSetItems())
                        {
                            // Placeholder labels used when a band item has no style or its style
                            // cannot be opened.
                            string bandName = "Unknown Style";
                            string bandType = "Profile Data";

                            if (!bandSetItem.BandStyleId.IsNull && tr.GetObject(bandSetItem.BandStyleId, OpenMode.ForRead) is BandStyle bs)
                            {
                                bandName = bs.Name;
                                // The band type is taken from the style's class name with
                                // "BandStyle" and "Profile" removed. A class named
                                // ProfileDataBandStyle would give "Data", and an empty result
                                // falls back to "Profile Data".
                                bandType = bs.GetType().Name.Replace("BandStyle", "").Replace("Profile", "").Trim();
                                if (string.IsNullOrEmpty(bandType)) bandType = "Profile Data";
                            }

                            string defP1 = surfaceNames.Count > 0 ? surfaceNames[0] : null;
                            string defP2 = surfaceNames.Count > 1 ? surfaceNames[1] : (surfaceNames.Count > 0 ? surfaceNames[0] : null);

                            // Choices made for a band of the same name before the rebuild take
                            // precedence over the defaults, provided the surface name still
                            // exists.
                            if (cachedSelections.TryGetValue(bandName, out var prev))
                            {
                                if (!string.IsNullOrEmpty(prev.Item1) && knownNames.Contains(prev.Item1)) defP1 = prev.Item1;
                                if (!string.IsNullOrEmpty(prev.Item2) && knownNames.Contains(prev.Item2)) defP2 = prev.Item2;
                            }

                            var mapping = new BandMappingItem
                            {
                                BandName  = bandName,
                                BandType  = bandType,
                                SelectedProfile1Surface = defP1,
                                SelectedProfile2Surface = defP2,
                            };
                            // Each mapping offers every listed surface, including ones not
                            // currently sampled. A band mapped to an unsampled surface finds no
                            // profile when the view is drawn.
                            foreach (var sn in surfaceNames) mapping.AvailableSurfaces.Add(sn);
                            BandMappings.Add(mapping);
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchProfileViews] Error reading band set: {ex.Message}"); }
        }

        /// <summary>
        /// Recounts checked alignments and sampled surfaces. Commands that change either collection
        /// call this afterwards, because the items' own change notifications do not reach these
        /// counts.
        /// </summary>
        public void UpdateSelectedCounts()
        {
            SelectedAlignmentsCount = Alignments.Count(a => a.IsSelected);
            SampledSurfacesCount    = Surfaces.Count(s => s.IsSampled);
        }
    }
}
