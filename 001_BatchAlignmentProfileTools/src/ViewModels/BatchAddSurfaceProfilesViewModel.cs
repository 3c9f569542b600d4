/*
 * Drives a WPF window that adds Civil 3D surface profiles to alignments through profile views
 * picked in the drawing. LoadDocumentData fills the surface rows and the profile style and label
 * set lists from the active document, and it caches the name-to-ObjectId lookups that later runs
 * depend on. ExecuteReselect hides the window, stores the picked profile view ids and shows the
 * window again. ExecuteAddProfiles then groups those views by alignment. For each checked surface
 * and each parsed offset, it builds a name, optionally replaces an existing profile, creates the
 * new profile and labels it through ApplyLabelSet in every matching view. The stored selection and
 * the style lookups are state shared across these steps, and the selection is cleared after every
 * add run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using BatchAlignmentProfileTools.Core;
using BatchAlignmentProfileTools.Models;

namespace BatchAlignmentProfileTools.ViewModels
{
    /// <summary>
    /// ViewModel for the "Add Surface Profiles to Selected Profile View(s)" tool.
    /// </summary>
    public class BatchAddSurfaceProfilesViewModel : ViewModelBase
    {
        /// <summary>
        /// Callbacks supplied by the host window. The window is hidden before any drawing prompt or
        /// edit. It is shown again only after reselecting, so it stays hidden after profiles are
        /// added.
        /// </summary>
        private readonly Action _hideWindow;
        private readonly Action _showWindow;

        // ── Profile view selection ────────────────────────────────────────────────
        private int _selectedProfileViewCount;
        /// <summary>
        /// Mirrors the length of _selectedProfileViewIds. A count above zero is one of the two
        /// conditions CanAddProfiles checks.
        /// </summary>
        public int SelectedProfileViewCount
        {
            get => _selectedProfileViewCount;
            set => SetProperty(ref _selectedProfileViewCount, value);
        }
        /// <summary>
        /// Profile view ids picked in the drawing. This starts empty and is reset to empty after
        /// every add run, so views must be reselected before each run.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.ObjectId[] _selectedProfileViewIds
            = Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

        // ── Surface items ─────────────────────────────────────────────────────────
        public ObservableCollection<SurfaceItem> Surfaces { get; } = new ObservableCollection<SurfaceItem>();

        // ── Global profile style options (Tab 3) ─────────────────────────────────
        public ObservableCollection<string> GlobalAvailableStyles { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Profile style name applied to surface profiles that have a negative offset.
        /// </summary>
        private string _globalLeftOffsetStyle;
        /// <summary>
        /// The name is resolved through _profileStyleIds once per run. A name absent from that
        /// lookup leaves the id Null, and negative-offset profiles then keep the surface's own
        /// style.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Consistent GlobalXxx pattern across all ViewModels")]
        public string GlobalLeftOffsetStyle
        {
            get => _globalLeftOffsetStyle;
            set => SetProperty(ref _globalLeftOffsetStyle, value);
        }

        /// <summary>
        /// Profile style name applied to surface profiles that have a positive offset.
        /// </summary>
        private string _globalRightOffsetStyle;
        /// <summary>
        /// The name is resolved through _profileStyleIds once per run. A name absent from that
        /// lookup leaves the id Null, and positive-offset profiles then keep the surface's own
        /// style.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Consistent GlobalXxx pattern across all ViewModels")]
        public string GlobalRightOffsetStyle
        {
            get => _globalRightOffsetStyle;
            set => SetProperty(ref _globalRightOffsetStyle, value);
        }

        // ── Options (Tab 4) ──────────────────────────────────────────────────────
        private bool _overwriteExistingProfiles;
        /// <summary>
        /// When false, an existing profile with the same name makes that offset be skipped. When
        /// true, only existing profiles whose type is EG are erased and replaced.
        /// </summary>
        public bool OverwriteExistingProfiles
        {
            get => _overwriteExistingProfiles;
            set => SetProperty(ref _overwriteExistingProfiles, value);
        }

        // ── Style name → ObjectId lookup (per style collection) ────────────────
        private readonly Dictionary<string, Autodesk.AutoCAD.DatabaseServices.ObjectId> _profileStyleIds
            = new Dictionary<string, Autodesk.AutoCAD.DatabaseServices.ObjectId>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both lookups are case-insensitive. Label set keys are trimmed when loaded, and selected
        /// names are trimmed before lookup, so surrounding spaces do not prevent a match.
        /// </summary>
        private readonly Dictionary<string, Autodesk.AutoCAD.DatabaseServices.ObjectId> _profileLabelSetIds
            = new Dictionary<string, Autodesk.AutoCAD.DatabaseServices.ObjectId>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These lists keep document order and feed the per-surface combo boxes and the global
        /// style list. Unlike the dictionaries, they can hold names that differ only in case.
        /// </summary>
        private readonly List<string> _profileStyleNames = new List<string>();
        private readonly List<string> _profileLabelSetNames = new List<string>();

        // ── Commands ──────────────────────────────────────────────────────────────
        public ICommand ReselectCommand { get; }
        public ICommand AddProfilesCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand CheckSurfacesCommand { get; }
        public ICommand UncheckSurfacesCommand { get; }

        // ─────────────────────────────────────────────────────────────────────────
        public BatchAddSurfaceProfilesViewModel(
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Actions are not disposable")]
            Action hideWindow,
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Actions are not disposable")]
            Action showWindow)
        {
            // Both callbacks are required. A null callback throws here instead of failing later
            // during a prompt.
            _hideWindow = hideWindow ?? throw new ArgumentNullException(nameof(hideWindow));
            _showWindow = showWindow ?? throw new ArgumentNullException(nameof(showWindow));

            ReselectCommand = new RelayCommand(_ => ExecuteReselect());
            AddProfilesCommand = new RelayCommand(_ => ExecuteAddProfiles(), _ => CanAddProfiles());
            CancelCommand = new RelayCommand(_ => _hideWindow());
            // Check and uncheck act on the surfaces passed as the command parameter. Both are
            // disabled when the parameter is not a list holding at least one SurfaceItem.
            CheckSurfacesCommand = new RelayCommand(p => ExecuteCheckSurfaces(p, true), p => HasSurfaceSelection(p));
            UncheckSurfacesCommand = new RelayCommand(p => ExecuteCheckSurfaces(p, false), p => HasSurfaceSelection(p));

            // Surfaces and style lists are filled from the active document at construction, so the
            // window opens with every TIN and grid surface already checked.
            LoadDocumentData();
        }

        // ─────────────────────────────────────────────────────────────────────────
        //  Command guards
        // ─────────────────────────────────────────────────────────────────────────
        private bool CanAddProfiles()
            => SelectedProfileViewCount > 0
               && Surfaces.Any(s => s.IsSampled);

        // ─────────────────────────────────────────────────────────────────────────
        //  Reselect Profile Views
        // ─────────────────────────────────────────────────────────────────────────
        private void ExecuteReselect()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // The window is hidden so the user can pick objects in the drawing. It is shown again
            // whatever the prompt result is.
            _hideWindow();

            // The filter admits only entities whose DXF type name is AECC_PROFILE_VIEW, so other
            // objects cannot enter the selection.
            var filter = new SelectionFilter(
                new[] { new TypedValue((int)DxfCode.Start, "AECC_PROFILE_VIEW") });
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Profile Views to receive surface profiles: ",
                MessageForRemoval = "\nRemove from selection: ",
                AllowDuplicates = false
            };

            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            // A cancelled or failed prompt clears any earlier selection rather than keeping it.
            _selectedProfileViewIds = psr.Status == PromptStatus.OK
                ? psr.Value.GetObjectIds()
                : Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

            SelectedProfileViewCount = _selectedProfileViewIds.Length;
            // Asks WPF to re-evaluate the command guards so the add command reflects the new view
            // count.
            CommandManager.InvalidateRequerySuggested();
            _showWindow();
        }

        // ─────────────────────────────────────────────────────────────────────────
        //  Apply Add Surface Profiles
        // ─────────────────────────────────────────────────────────────────────────
        private void ExecuteAddProfiles()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Database db = doc.Database;
            Editor ed = doc.Editor;

            // The checked surfaces are snapshotted once here. A surface with IsSampled false
            // contributes nothing to this run.
            List<SurfaceItem> sampledSurfaces = Surfaces.Where(s => s.IsSampled).ToList();
            if (sampledSurfaces.Count == 0)
            {
                ed.WriteMessage("\n[BatchAddSurfaceProfiles] No surfaces checked. Aborted.");
                return;
            }

            int added = 0;
            int skipped = 0;

            // The window is hidden and focus moves to the drawing before editing starts.
            // _showWindow is not called anywhere later in this method.
            _hideWindow();
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

            try
            {
                // The document lock is needed to modify the database from a modeless window. All
                // creating, erasing and labelling share one transaction, so an exception reaching
                // the outer catch discards the whole run.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Pre-resolve global offset style ObjectIds once (outside the surface loop)
                    _profileStyleIds.TryGetValue(GlobalLeftOffsetStyle?.Trim() ?? string.Empty, out Autodesk.AutoCAD.DatabaseServices.ObjectId globalLeftStyleId);
                    // Both global offset styles are resolved once, before the loops. A name
                    // missing from the lookup leaves its out id Null.
                    _profileStyleIds.TryGetValue(GlobalRightOffsetStyle?.Trim() ?? string.Empty, out Autodesk.AutoCAD.DatabaseServices.ObjectId globalRightStyleId);

                    // For each profile view, get its alignment ID, then process matching surface/label pairs
                    IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> alignmentIds = _selectedProfileViewIds
                        .Select(id => tr.GetObject(id, OpenMode.ForRead) as ProfileView)
                        .Select(pv => pv?.AlignmentId)
                        .Where(id => id.HasValue && !id.Value.IsNull)
                        .Select(id => id.Value)
                        .Distinct();

                    // The lazy alignment query runs here. Distinct makes two selected views of the
                    // same alignment produce each profile once. Ids that do not open as a
                    // ProfileView, or whose alignment id is null, are dropped.
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId alignId in alignmentIds)
                    {
                        // Collect all ProfileView IDs that belong to this alignment
                        List<Autodesk.AutoCAD.DatabaseServices.ObjectId> pvIdsForAlignment = _selectedProfileViewIds
                            .Where(id => tr.GetObject(id, OpenMode.ForRead) is ProfileView pv && pv.AlignmentId == alignId)
                            .ToList();

                        // Objects that are not an Alignment are skipped. The start and end
                        // stations bound offset profiles to the alignment's full length.
                        Alignment alignment = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                        if (alignment == null) continue;

                        string alignmentName = alignment.Name;
                        double startStation = alignment.StartingStation;
                        double endStation = alignment.EndingStation;

                        foreach (SurfaceItem item in sampledSurfaces)
                        {
                            // An unmatched per-surface style leaves styleId Null. It is still the
                            // style used for the zero offset and for any offset whose global style
                            // did not resolve.
                            _profileStyleIds.TryGetValue(item.SelectedProfileStyle?.Trim() ?? string.Empty, out Autodesk.AutoCAD.DatabaseServices.ObjectId styleId);

                            // Resolve label set — must not silently fail
                            string selectedLabelSet = item.SelectedLabelSet?.Trim() ?? string.Empty;
                            _profileLabelSetIds.TryGetValue(selectedLabelSet, out Autodesk.AutoCAD.DatabaseServices.ObjectId labelSetId);
                            // This warning is written once per surface per alignment. Creation
                            // still proceeds with a Null label set, and ApplyLabelSet later
                            // returns without labelling.
                            if (labelSetId.IsNull)
                            {
                                ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Warning: Label set '{selectedLabelSet}' lookup failed — no labels will be applied.");
                            }

                            // Plain / centerline name — always consistent, used for no-offset profiles
                            string plainName = $"{item.Name} - {alignmentName}";

                            // Parse per-surface offset list (e.g. "-2.5, -1.25, 1.25, 2.5, 3.75, 5")
                            var offsets = new List<double>();
                            // A blank offset list means a single centerline profile at offset
                            // zero.
                            if (string.IsNullOrWhiteSpace(item.SampleOffsets))
                            {
                                offsets.Add(0.0);
                            }
                            else
                            {
                                // Tokens that fail to parse are dropped without a message, so
                                // "2.5, abc, -1" yields 2.5 and -1. A non-blank list with no valid
                                // token creates no profiles for that surface.
                                foreach (string token in item.SampleOffsets.Split(','))
                                {
                                    // Parsing uses the invariant culture, so the decimal separator
                                    // is a period. NumberStyles.Any also accepts signs, exponents
                                    // and currency symbols.
                                    if (double.TryParse(token.Trim(),
                                            NumberStyles.Any,
                                            CultureInfo.InvariantCulture,
                                            out double parsed))
                                    {
                                        offsets.Add(parsed);
                                    }
                                }
                            }

                            // Surface "EG" on alignment "A1" with offsets "-2.5, 0" gives the
                            // names "EG - A1 (-2.5m)" and "EG - A1". The offset text is formatted
                            // with the current culture, while parsing above used the invariant
                            // culture.
                            foreach (double offset in offsets)
                            {
                                // No-offset: plain name as-is.
                                // Offset: plain name followed by the offset value, e.g. "(-2.5m)".
                                string qualifiedName = offset == 0.0
                                    ? plainName
                                    : string.Format("{0} ({1}m)", plainName, offset);

                                // ── Existing-name check (case-insensitive across ALL profile types) ─────
                                //
                                // Alignment.GetProfileIds() returns every profile attached to this alignment —
                                // including surface, design (Top of Rail, Subgrade, etc.), and EG profiles.
                                // If a match is found we consult OverwriteExistingProfiles:
                                //   false → skip this offset profile entirely
                                //   true  → erase the existing profile (surface profiles only — must not
                                //           erase/corrupt design profiles that share the same alignment)
                                // ─────────────────────────────────────────────────────────────────────────

                                ObjectId existingProfileId = ObjectId.Null;
                                // The default type is only read when a matching profile was found,
                                // and in that case it is replaced by that profile's own type.
                                ProfileType existingProfileType = ProfileType.EG;   // safe default
                                if (alignment != null)
                                {
                                    // The scan stops at the first case-insensitive name match.
                                    // Profiles on other alignments are never compared.
                                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId pid in alignment.GetProfileIds())
                                    {
                                        if (tr.GetObject(pid, OpenMode.ForRead) is Profile existProf &&
                                            existProf.Name.Equals(qualifiedName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            existingProfileId = pid;
                                            existingProfileType = existProf.ProfileType;
                                            break;
                                        }
                                    }
                                }

                                if (!existingProfileId.IsNull)
                                {
                                    if (!OverwriteExistingProfiles)
                                    {
                                        ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Profile '{qualifiedName}' already exists. Skipped (Overwrite disabled).");
                                        skipped++;
                                        continue;
                                    }

                                    // Cowardly guard: only erase surface profiles.
                                    // Design / Top-of-Rail / Pipe-Centerline profiles must never be erased here.
                                    if (existingProfileType != ProfileType.EG)
                                    {
                                        ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Warning: '{qualifiedName}' is a design profile ({existingProfileType}). Skipped to protect existing data.");
                                        skipped++;
                                        continue;
                                    }

                                    // Safe to overwrite: erase the existing surface profile first
                                    try
                                    {
                                        (tr.GetObject(existingProfileId, OpenMode.ForWrite) as Profile)?.Erase();
                                        // Erasing inside the transaction frees the name for the
                                        // new profile. If creation then fails, the erased profile
                                        // is un-erased after the retry loop.
                                        ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Overwriting existing surface profile '{qualifiedName}'.");
                                    }
                                    catch (Exception erex)
                                    {
                                        // An erase failure leaves the old profile in place and
                                        // skips this offset, so the restore step after the retry
                                        // loop is never reached for it.
                                        ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Warning: could not erase existing '{qualifiedName}' — {erex.Message}. Skipped.");
                                        skipped++;
                                        continue;
                                    }
                                }

                                // Select style by sign of offset:
                                //   negative → "Left Offsets" style (if set)
                                //   positive → "Right Offsets" style (if set)
                                //   zero     → the surface's own profile style
                                Autodesk.AutoCAD.DatabaseServices.ObjectId activeStyleId = styleId;
                                // Trace: offset -2.5 with a resolved left style uses that style,
                                // while offset 3 with an unresolved right style keeps styleId.
                                // Because LoadDocumentData seeds both globals with the first
                                // style, offset profiles normally take that style rather than the
                                // surface's own.
                                if (offset < 0 && !globalLeftStyleId.IsNull) activeStyleId = globalLeftStyleId;
                                if (offset > 0 && !globalRightStyleId.IsNull) activeStyleId = globalRightStyleId;

                                // Attempt creation — if AutoCAD rejects the name as a duplicate (e.g. three surfaces
                                // resolving to the same Profile.Name, or the name already exists at the Civil level),
                                // a counter is appended to the qualified name and the creation is retried.
                                bool created = false;
                                // The loop tries the qualified name first, then "name (1)" up to
                                // "name (98)". That is 99 attempts in all before suffixCounter
                                // reaches 100.
                                int suffixCounter = 1;
                                Autodesk.AutoCAD.DatabaseServices.ObjectId profileId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                                string nameToTry = qualifiedName;

                                // If every attempt hits a duplicate-name error, the loop ends with
                                // created false and neither added nor skipped changes.
                                while (!created && suffixCounter < 100)
                                {
                                    try
                                    {
                                        // Parsing "-0" gives negative zero, which compares equal
                                        // to 0.0 and takes this centerline branch. The other
                                        // overload passes the offset with the alignment's start
                                        // and end stations.
                                        if (offset == 0.0)
                                        {
                                            // Single profile at the alignment centerline
                                            profileId = Profile.CreateFromSurface(
                                                nameToTry,
                                                alignId,
                                                item.Id,
                                                db.Clayer,
                                                activeStyleId,
                                                labelSetId);
                                        }
                                        else
                                        {
                                            // Profile offset from the alignment centerline
                                            profileId = Profile.CreateFromSurface(
                                                nameToTry,
                                                alignId,
                                                item.Id,
                                                db.Clayer,
                                                activeStyleId,
                                                labelSetId,
                                                offset,
                                                startStation,
                                                endStation);
                                        }

                                        created = true;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // Duplicate names are detected by searching the exception
                                        // message for "Duplicate" or "exists", case-insensitively.
                                        // Any other message counts as a failure and ends the
                                        // retries for this offset.
                                        if (ex.Message.IndexOf("Duplicate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            ex.Message.IndexOf("exists", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            // Append a counter to the name and retry
                                            nameToTry = $"{qualifiedName} ({suffixCounter})";
                                            // Suffixes always build on qualifiedName, not on the
                                            // previous attempt, so names never nest as "X (1)
                                            // (2)".
                                            suffixCounter++;
                                        }
                                        else
                                        {
                                            ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Warning: '{nameToTry}' failed — {ex.Message}");
                                            skipped++;
                                            break;
                                        }
                                    }
                                }

                                // A replaced profile whose successor could not be created is restored.
                                if (!created && !existingProfileId.IsNull)
                                    (tr.GetObject(existingProfileId, OpenMode.ForWrite, true) as Profile)?.Erase(false);

                                // added counts profiles, not views: one profile shown in three
                                // selected views adds one.
                                if (created && !profileId.IsNull)
                                {
                                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId pvId in pvIdsForAlignment)
                                    {
                                        // Labels are applied in every selected view of this
                                        // alignment, using the same label set that was passed at
                                        // creation.
                                        ApplyLabelSet(tr, pvId, profileId, labelSetId);
                                    }
                                    added++;
                                }
                            }
                        }
                    }

                    // The commit happens only after every alignment, surface and offset has been
                    // processed. Until then, none of this run's changes are saved to the database.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // An exception here stops the remaining work, and the transaction is disposed
                // without committing, so every profile of this run is discarded. The summary still
                // reports the counts reached before the error.
                ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Error: {ex.Message}");
            }
            finally
            {
                // The selection is cleared after every run, successful or not. This disables the
                // add command until views are picked again.
                _selectedProfileViewIds = Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
                SelectedProfileViewCount = 0;
                CommandManager.InvalidateRequerySuggested();
            }

            // The summary is printed after an error as well as after success.
            ed.WriteMessage($"\n[BatchAddSurfaceProfiles] Complete — {added} profile(s) added, {skipped} skipped.");
        }

        // ─────────────────────────────────────────────────────────────────────────
        //  Check / Uncheck helpers (Select All / Clear All on Surfaces tab)
        // ─────────────────────────────────────────────────────────────────────────
        private static List<SurfaceItem> ToSurfaceList([System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "WPF binding may pass null")] object? parameter)
        {
            // Only an IList parameter is accepted, and entries that are not SurfaceItem are
            // filtered out. A null parameter or any other type yields an empty list.
            return (parameter as IList)?.OfType<SurfaceItem>().ToList() ?? new List<SurfaceItem>();
        }

        private bool HasSurfaceSelection([System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "WPF binding may pass null")] object? parameter)
            => ToSurfaceList(parameter).Count > 0;

        private void ExecuteCheckSurfaces(object? parameter, bool check)
        {
            foreach (SurfaceItem s in ToSurfaceList(parameter))
            {
                // Changing IsSampled changes which surfaces ExecuteAddProfiles snapshots, and it
                // can turn CanAddProfiles on or off.
                s.IsSampled = check;
            }
        }

        // ─────────────────────────────────────────────────────────────────────────
        //  Apply each label set item to a newly created profile in a profile view,
        //  choosing the label group by the item's label style type.
        // ─────────────────────────────────────────────────────────────────────────
        private void ApplyLabelSet(
            Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId profileViewId,
            Autodesk.AutoCAD.DatabaseServices.ObjectId profileId,
            Autodesk.AutoCAD.DatabaseServices.ObjectId labelSetId)
        {
            // Any Null id returns early. This covers a label set that failed the lookup in
            // ExecuteAddProfiles.
            if (labelSetId.IsNull || profileViewId.IsNull || profileId.IsNull) return;

            // An id that does not open as a ProfileLabelSetStyle also returns without adding
            // labels.
            if (!(tr.GetObject(labelSetId, OpenMode.ForRead) is ProfileLabelSetStyle labelSet)) return;

            // Each item in the set maps to one label group by its style type. Style types not
            // listed below are ignored.
            foreach (ProfileLabelSetItem item in labelSet)
            {
                try
                {
                    if (item.LabelStyleType == LabelStyleType.ProfileMajorStation)
                    {
                        // Major station labels use a fixed 20.0 interval and minor station labels
                        // a fixed 10.0 interval, in drawing units.
                        ProfileStationLabelGroup.CreateMajor(profileViewId, profileId, item.LabelStyleId, 20.0);
                    }
                    else if (item.LabelStyleType == LabelStyleType.ProfileMinorStation)
                    {
                        ProfileStationLabelGroup.Create(profileViewId, profileId, item.LabelStyleId, 10.0);
                    }
                    else if (item.LabelStyleType == LabelStyleType.ProfileHorizontalGeometryPoint)
                    {
                        ProfileHorizontalGeometryPointLabelGroup.Create(profileViewId, profileId, item.LabelStyleId);
                    }
                    else if (item.LabelStyleType == LabelStyleType.ProfileLine)
                    {
                        ProfileLineLabelGroup.Create(profileViewId, profileId, item.LabelStyleId);
                    }
                    else if (item.LabelStyleType == LabelStyleType.ProfileSagCurve)
                    {
                        ProfileSagCurveLabelGroup.Create(profileViewId, profileId, item.LabelStyleId);
                    }
                    else if (item.LabelStyleType == LabelStyleType.ProfileCrestCurve)
                    {
                        ProfileCrestCurveLabelGroup.Create(profileViewId, profileId, item.LabelStyleId);
                    }
                    else if (item.LabelStyleType == LabelStyleType.ProfileGradeBreak)
                    {
                        // Grade break items map to the PVI label group.
                        ProfilePVILabelGroup.Create(profileViewId, profileId, item.LabelStyleId);
                    }
                }
                catch
                {
                    // Non-fatal — label creation failures should not abort the
                    // surrounding profile creation loop.
                }
            }
        }

        // ─────────────────────────────────────────────────────────────────────────
        //  Document data loader
        //  • Surfaces — all TIN and Grid surfaces
        //  • Profile style names        — page-1 seed ComboBox
        //  • Profile label set names    — page-2 seed ComboBox
        //
        //  Style / label-set lists are Civil-level (document-scoped), not
        //  alignment-dependent.
        // ─────────────────────────────────────────────────────────────────────────
        public void LoadDocumentData()
        {
            // Returns before clearing anything when there is no active document, so previously
            // loaded data is kept.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Database db = doc.Database;

            CivilDocument civilDoc;
            try
            {
                // Failing to get the Civil 3D document is reported, and it also leaves the
                // previous lists untouched.
                civilDoc = CivilApplication.ActiveDocument;
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\n[BatchAddSurfaceProfiles] Civil 3D document unavailable: {ex.Message}");
                return;
            }

            // All six collections are cleared together, so a repeated call rebuilds them rather
            // than appending duplicates.
            Surfaces.Clear();
            GlobalAvailableStyles.Clear();
            _profileStyleNames.Clear();
            _profileLabelSetNames.Clear();
            _profileStyleIds.Clear();
            _profileLabelSetIds.Clear();

            // One transaction loads all three sections. Each section has its own catch, so a
            // failure in one still lets the others load.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // ── Surfaces ──────────────────────────────────────────────────────────
                try
                {
                    foreach (ObjectId sId in civilDoc.GetSurfaceIds())
                    {
                        if (!(tr.GetObject(sId, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Surface surf)) continue;
                        // Only TIN and grid surfaces are listed, and other surface kinds are
                        // skipped. Each listed surface starts checked.
                        if (surf is TinSurface || surf is GridSurface)
                        {
                            Surfaces.Add(new SurfaceItem
                            {
                                Id = sId,
                                Name = surf.Name,
                                IsSampled = true
                            });
                        }
                    }
                }
                catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchAddSurfaceProfiles] Warning: Could not load Surfaces: {ex.Message}"); }

                // ── Profile styles ────────────────────────────────────────────────────
                try
                {
                    foreach (ObjectId psId in civilDoc.Styles.ProfileStyles)
                    {
                        if (!(tr.GetObject(psId, OpenMode.ForRead) is ProfileStyle st)) continue;
                        // The indexer overwrites an id whose name matches an earlier one
                        // case-insensitively, while the name list keeps both entries.
                        _profileStyleIds[st.Name] = psId;
                        _profileStyleNames.Add(st.Name);
                    }
                }
                catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchAddSurfaceProfiles] Warning: Could not load Profile Styles: {ex.Message}"); }

                // ── Label set styles ──────────────────────────────────────────────────
                try
                {
                    foreach (ObjectId lsId in civilDoc.Styles.LabelSetStyles.ProfileLabelSetStyles)
                    {
                        if (!(tr.GetObject(lsId, OpenMode.ForRead) is ProfileLabelSetStyle ls)) continue;
                        // Trim the name just in case there are trailing spaces in the style name
                        string cleanName = ls.Name.Trim();
                        _profileLabelSetIds[cleanName] = lsId;
                        _profileLabelSetNames.Add(cleanName);
                    }
                }
                catch (Exception ex) { doc.Editor.WriteMessage($"\n[BatchAddSurfaceProfiles] Warning: Could not load Profile Label Set Styles: {ex.Message}"); }

                // The transaction only reads, so committing changes nothing in the drawing.
                tr.Commit();
            }

            // ── Seed per-row ObservableCollections (page-1) ──────────────────────────
            foreach (SurfaceItem item in Surfaces)
            {
                // Every surface row gets its own copy of the style and label set names, in
                // document order. The first style and preferably "_No Labels" are then
                // preselected.
                foreach (string name in _profileStyleNames)
                {
                    item.AvailableProfileStyles.Add(name);
                }
                foreach (string name in _profileLabelSetNames)
                {
                    item.AvailableLabelSets.Add(name);
                }

                // Seed Profile Style
                if (item.AvailableProfileStyles.Count > 0)
                    item.SelectedProfileStyle = item.AvailableProfileStyles[0];

                // Seed Label Set — prefer "_No Labels" if present, else first entry
                if (item.AvailableLabelSets.Count > 0)
                    item.SelectedLabelSet = item.AvailableLabelSets.FirstOrDefault(
                        n => string.Equals(n, "_No Labels", StringComparison.OrdinalIgnoreCase))
                    ?? item.AvailableLabelSets[0];
            }

            // ── Seed Tab 3 Global Styles ──────────────────────────────────────────────
            foreach (string name in _profileStyleNames)
            {
                GlobalAvailableStyles.Add(name);
            }

            // Both global offset styles start as the first profile style. With no styles loaded
            // they stay null and never resolve to an id.
            if (GlobalAvailableStyles.Count > 0)
            {
                GlobalLeftOffsetStyle = GlobalAvailableStyles[0];
                GlobalRightOffsetStyle = GlobalAvailableStyles[0];
            }
        }
    }
}
