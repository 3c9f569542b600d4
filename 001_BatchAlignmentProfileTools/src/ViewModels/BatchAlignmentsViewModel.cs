/*
 * Drives a window that turns selected lines, polylines and Civil 3D feature lines into Civil 3D
 * alignments in one batch. When it is built, it reads the drawing's sites, alignment styles and
 * alignment label set styles into name-to-ObjectId dictionaries, with matching observable name
 * lists for the combo boxes. ExecuteReselect hides the window, prompts for a filtered selection
 * and stores the picked ids. ExecuteCreate then walks those ids in one locked transaction, builds
 * a numbered alignment from each, optionally fits curves and erases sources, and clears the
 * selection. The view model shows and hides the window only through the two callbacks passed to
 * its constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using BatchAlignmentProfileTools.Core;
using Exception = System.Exception;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace BatchAlignmentProfileTools.ViewModels
{
    /// <summary>
    /// ViewModel for the Batch Create Alignments window.
    ///
    ///     - Sites:           CivilDocument.GetSiteIds()
    ///     - AlignmentStyles: CivilDocument.Styles.AlignmentStyles
    ///     - LabelSetStyles:  CivilDocument.Styles.LabelSetStyles.AlignmentLabelSetStyles
    /// </summary>
    public class BatchAlignmentsViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplied by the owning window and called before drawing prompts, after a batch and by
        /// Cancel; the constructor guarantees it is never null.
        /// </summary>
        private readonly Action _hideWindow;
        private readonly Action _showWindow;

        // =====================================================================
        // PROPERTY-BASED STATE (display only)
        // =====================================================================

        private int _selectedObjectCount;
        public int SelectedObjectCount
        {
            get => _selectedObjectCount;
            set => SetProperty(ref _selectedObjectCount, value);
        }

        /// <summary>
        /// Ids from the last successful reselect. ExecuteCreate walks them and then resets this to
        /// empty, so each batch needs a fresh selection.
        /// </summary>
        private ObjectId[] _selectedObjectIds = Array.Empty<ObjectId>();
        /// <summary>
        /// These map the names shown in the combo boxes back to ObjectIds. Keys compare
        /// case-insensitively, so two styles whose names differ only in case share one key and the
        /// later one wins, while both names still appear in the list.
        /// </summary>
        private readonly Dictionary<string, ObjectId> _siteIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ObjectId> _alignmentStyleIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ObjectId> _labelSetIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        // Combobox Items Sources
        public ObservableCollection<string> AvailableSites { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableAlignmentStyles { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableLabelSets { get; } = new ObservableCollection<string>();

        // =====================================================================
        // PROPERTY-BASED BINDINGS
        // =====================================================================

        private string _selectedSite;
        /// <summary>
        /// Holds the display name chosen in the site combo; ExecuteCreate turns it back into an
        /// ObjectId through _siteIds.
        /// </summary>
        public string SelectedSite
        {
            get => _selectedSite;
            set => SetProperty(ref _selectedSite, value);
        }

        // Naming Loop Settings
        private string _alignmentNamePrefix = "Alignment-";
        public string AlignmentNamePrefix
        {
            get => _alignmentNamePrefix;
            set
            {
                // Throwing before SetProperty leaves the previous prefix in place and raises no
                // change notification.
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("Prefix cannot be empty");
                SetProperty(ref _alignmentNamePrefix, value);
            }
        }

        private string _alignmentStartCounter = "1";
        public string AlignmentStartCounter
        {
            get => _alignmentStartCounter;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("Counter cannot be empty");
                // The number is parsed only to validate it; the value is stored as text and parsed
                // again in CanCreate and ExecuteCreate. "0", "-3" and "abc" are rejected, "7" is
                // kept.
                if (!int.TryParse(value, out int num) || num <= 0)
                    throw new ArgumentException("Counter must be a positive integer");
                SetProperty(ref _alignmentStartCounter, value);
            }
        }

        private string _selectedAlignmentStyle;
        public string SelectedAlignmentStyle
        {
            get => _selectedAlignmentStyle;
            set => SetProperty(ref _selectedAlignmentStyle, value);
        }

        private string _selectedLabelSet;
        public string SelectedLabelSet
        {
            get => _selectedLabelSet;
            set => SetProperty(ref _selectedLabelSet, value);
        }

        // Curve Filter Settings
        private bool _addCurves;
        /// <summary>
        /// When true, ExecuteCreate inserts free arcs of CurveRadius between consecutive alignment
        /// entities after each alignment is created.
        /// </summary>
        public bool AddCurves
        {
            get => _addCurves;
            set => SetProperty(ref _addCurves, value);
        }

        private string _curveRadius = "50.0";
        public string CurveRadius
        {
            get => _curveRadius;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("Radius cannot be empty");
                // double.TryParse uses the current culture here, as in CanCreate and
                // ExecuteCreate, so text accepted here parses the same way there.
                if (!double.TryParse(value, out double num) || num <= 0)
                    throw new ArgumentException("Radius must be a positive number");
                SetProperty(ref _curveRadius, value);
            }
        }

        /// <summary>
        /// When true, each source entity is erased once its alignment exists; sources whose
        /// alignment fails are kept.
        /// </summary>
        private bool _eraseExisting;
        public bool EraseExisting
        {
            get => _eraseExisting;
            set => SetProperty(ref _eraseExisting, value);
        }

        // =====================================================================
        // COMMANDS
        // =====================================================================

        public ICommand CreateCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ReselectCommand { get; }

        // =====================================================================
        // CONSTRUCTOR
        // =====================================================================

        public BatchAlignmentsViewModel(
            Action hideWindow,
            Action showWindow)
        {
            // Both callbacks are required; a null argument throws here rather than failing later
            // in the middle of a command.
            _hideWindow = hideWindow ?? throw new ArgumentNullException(nameof(hideWindow));
            _showWindow = showWindow ?? throw new ArgumentNullException(nameof(showWindow));

            // CanCreate gates the Create command. Cancel only hides the window and keeps the
            // current selection for the next time it is shown.
            CreateCommand = new RelayCommand(_ => ExecuteCreate(), _ => CanCreate());
            CancelCommand = new RelayCommand(_ => _hideWindow());
            ReselectCommand = new RelayCommand(_ => ExecuteReselect());

            // The combo boxes are filled from whichever document is active when this view model is
            // built.
            LoadStylesAndSites();
        }

        /// <summary>
        /// Rebuilds all three lists from the active document. With no document, or no Civil 3D
        /// document, it returns before clearing anything, so earlier lists and selections are kept.
        /// </summary>
        public void LoadStylesAndSites()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            CivilDocument civilDoc;
            try
            {
                // If the Civil 3D document cannot be obtained, a message goes to the command line
                // and loading stops.
                civilDoc = CivilApplication.ActiveDocument;
            }
            catch (Exception ex)
            {
                doc.Editor.WriteMessage($"\n[BatchAlignments] Civil 3D document unavailable: {ex.Message}");
                return;
            }

            _siteIds.Clear();
            _alignmentStyleIds.Clear();
            _labelSetIds.Clear();
            AvailableSites.Clear();
            AvailableAlignmentStyles.Clear();
            AvailableLabelSets.Clear();

            // One read-only transaction serves all three lookups. Each lookup has its own try
            // block, so a failure in one still lets the others load, and entries added before a
            // failure stay in the lists.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Sites (optional — "(No Site)" entry first)
                AvailableSites.Add("(No Site)");
                // The placeholder maps to ObjectId.Null, which ExecuteCreate passes on as the site
                // id.
                _siteIds["(No Site)"] = ObjectId.Null;
                try
                {
                    var siteIds = civilDoc.GetSiteIds();
                    foreach (ObjectId sid in siteIds)
                    {
                        // The as-casts skip any id that does not open as the expected type instead
                        // of aborting the loop.
                        Site site = tr.GetObject(sid, OpenMode.ForRead) as Site;
                        if (site == null) continue;
                        _siteIds[site.Name] = sid;
                        AvailableSites.Add(site.Name);
                    }
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage($"\n[BatchAlignments] Warning: Could not load Sites — {ex.Message}");
                }

                // Alignment Styles
                try
                {
                    foreach (ObjectId id in civilDoc.Styles.AlignmentStyles)
                    {
                        AlignmentStyle st = tr.GetObject(id, OpenMode.ForRead) as AlignmentStyle;
                        if (st == null) continue;
                        _alignmentStyleIds[st.Name] = id;
                        AvailableAlignmentStyles.Add(st.Name);
                    }
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage($"\n[BatchAlignments] Warning: Could not load Alignment Styles — {ex.Message}");
                }

                // Label Set Styles
                try
                {
                    foreach (ObjectId id in civilDoc.Styles.LabelSetStyles.AlignmentLabelSetStyles)
                    {
                        AlignmentLabelSetStyle ls = tr.GetObject(id, OpenMode.ForRead) as AlignmentLabelSetStyle;
                        if (ls == null) continue;
                        _labelSetIds[ls.Name] = id;
                        AvailableLabelSets.Add(ls.Name);
                    }
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage($"\n[BatchAlignments] Warning: Could not load Label Set Styles — {ex.Message}");
                }

                // Committing a transaction that only read objects ends it without changing the
                // drawing.
                tr.Commit();
            }

            // Pre-select first option for "(No Site)" which is safe
            if (AvailableSites.Count > 0)
            {
                // "(No Site)" is always added first, so the site selection defaults to it whenever
                // loading got this far.
                SelectedSite = AvailableSites[0];
            }

            // If no style or label set loaded, the selection keeps its earlier value.
            // ExecuteCreate then aborts, because that name is null or no longer in the cleared
            // dictionary.
            if (AvailableAlignmentStyles.Count > 0)
            {
                SelectedAlignmentStyle = AvailableAlignmentStyles[0];
            }

            if (AvailableLabelSets.Count > 0)
            {
                SelectedLabelSet = AvailableLabelSets[0];
            }
        }

        private void ExecuteReselect()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The window is hidden first so the user can pick in the drawing. It is shown again
            // whether the prompt succeeds or is cancelled.
            _hideWindow();

            Editor ed = doc.Editor;
            // DXF group -4 brackets an OR clause and group 0 matches entity type names, so only
            // lines, lightweight and old-style polylines, and feature lines pass the filter.
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new TypedValue(-4, "<OR"),
                new TypedValue(0, "LINE"),
                new TypedValue(0, "LWPOLYLINE"),
                new TypedValue(0, "POLYLINE"),
                new TypedValue(0, "AECC_FEATURE_LINE"),
                new TypedValue(-4, "OR>")
            });

            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Lines, Polylines, or Feature Lines to convert: ",
                MessageForRemoval = "\nRemove objects from selection: ",
                AllowDuplicates = false
            };

            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            // On cancel or an empty pick, the previous selection and count are left unchanged.
            if (psr.Status == PromptStatus.OK)
            {
                _selectedObjectIds = psr.Value.GetObjectIds();
                // CanCreate tests SelectedObjectCount, so updating it here is what enables Create.
                SelectedObjectCount = _selectedObjectIds.Length;
            }

            _showWindow();
        }

        private bool CanCreate()
        {
            // Create stays disabled until a selection exists and the prefix and counter are valid.
            // After a batch the count is zeroed, which disables it again.
            if (SelectedObjectCount <= 0 || string.IsNullOrWhiteSpace(AlignmentNamePrefix) || !int.TryParse(AlignmentStartCounter, out int c) || c <= 0)
                return false;

            // The radius is checked only when curves are requested, so it plays no part in a plain
            // run.
            if (AddCurves && (!double.TryParse(CurveRadius, out _) || double.Parse(CurveRadius) <= 0))
                return false;

            return true;
        }

        private void ExecuteCreate()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            CivilDocument civilDoc;
            try
            {
                civilDoc = CivilApplication.ActiveDocument;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[BatchAlignments] Error: Civil 3D document unavailable. {ex.Message}");
                return;
            }

            // Style and label set are resolved before the document is locked. A name missing from
            // its dictionary aborts the whole batch with nothing created.
            if (SelectedAlignmentStyle == null || !_alignmentStyleIds.TryGetValue(SelectedAlignmentStyle, out ObjectId alignmentStyleId) || alignmentStyleId.IsNull)
            {
                ed.WriteMessage("\n[BatchAlignments] Error: No Alignment Style selected. Operation aborted.");
                return;
            }

            if (SelectedLabelSet == null || !_labelSetIds.TryGetValue(SelectedLabelSet, out ObjectId labelSetId) || labelSetId.IsNull)
            {
                ed.WriteMessage("\n[BatchAlignments] Error: No Alignment Label Set selected. Operation aborted.");
                return;
            }

            // A site name not in the dictionary leaves siteId as the default ObjectId.Null, the
            // same value "(No Site)" maps to.
            _siteIds.TryGetValue(SelectedSite, out ObjectId siteId);

            // The document lock lets the transaction write to the drawing from a window event.
            // Every alignment, temporary polyline and erase happens in this single transaction,
            // which is committed once at the end.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    int successCount = 0;
                    int skipCount = 0;

                    int counter;
                    // The counter is shared across all selected entities, so names run on.
                    // Starting at 1 with three sources and no clashes gives Alignment-1,
                    // Alignment-2 and Alignment-3.
                    counter = int.TryParse(AlignmentStartCounter, out int res) ? res : 1;

                    // New alignments go on the drawing's current layer.
                    ObjectId alignmentLayerId = db.Clayer;

                    foreach (ObjectId selectedId in _selectedObjectIds)
                    {
                        try
                        {
                            // Erased ids are passed over without being counted in successCount or
                            // skipCount.
                            if (selectedId.IsErased) continue;

                            Entity entity = tr.GetObject(selectedId, OpenMode.ForRead) as Entity;
                            if (entity == null || entity.IsErased) continue;

                            // By default the selected entity itself is handed to Alignment.Create.
                            // Lines and feature lines are first copied into a temporary
                            // lightweight polyline in the current space.
                            ObjectId targetPolylineId = selectedId;
                            bool createdTempPolyline = false;

                            // Convert Feature Line / Line to temporary 2D Polyline if needed
                            if (entity is Line line)
                            {
                                Polyline tempPoly = new Polyline();
                                // Only X and Y are copied, so the polyline lies at its default
                                // elevation and the line's Z values are dropped. Zero bulge and
                                // widths give a straight segment.
                                tempPoly.AddVertexAt(0, new Point2d(line.StartPoint.X, line.StartPoint.Y), 0, 0, 0);
                                tempPoly.AddVertexAt(1, new Point2d(line.EndPoint.X, line.EndPoint.Y), 0, 0, 0);
                                targetPolylineId = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(tempPoly);
                                tr.AddNewlyCreatedDBObject(tempPoly, true);
                                createdTempPolyline = true;
                            }
                            else if (entity is FeatureLine fl)
                            {
                                Polyline tempPoly = new Polyline();
                                // Every feature line point, including elevation points, becomes a
                                // vertex in order. Each bulge is 0, so arcs in the feature line
                                // become straight chords.
                                var pts = fl.GetPoints(FeatureLinePointType.AllPoints);
                                for (int i = 0; i < pts.Count; i++)
                                {
                                    tempPoly.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                                }
                                targetPolylineId = ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(tempPoly);
                                tr.AddNewlyCreatedDBObject(tempPoly, true);
                                createdTempPolyline = true;
                            }

                            // Configure polyline options
                            PolylineOptions polyOptions = new PolylineOptions
                            {
                                PlineId = targetPolylineId,
                                AddCurvesBetweenTangents = false,
                                EraseExistingEntities = false // We handle original deletion manually
                            };

                            // Each pass tries one name; a duplicate-name failure bumps the counter
                            // and retries, up to 1000 attempts per entity. For example, if
                            // Alignment-1 and Alignment-2 already exist and counter is 1, the
                            // third pass creates Alignment-3 and leaves counter at 4.
                            int retryCount = 0;
                            bool success = false;
                            while (!success && retryCount < 1000)
                            {
                                string alignmentName = $"{AlignmentNamePrefix}{counter}";

                                try
                                {
                                    // Civil 3D Alignment.Create static API
                                    // Signature: Create(CivilDocument cdoc, PolylineOptions options, string name, ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
                                    ObjectId alignmentId = Alignment.Create(
                                        civilDoc,
                                        polyOptions,
                                        alignmentName,
                                        siteId,
                                        alignmentLayerId,
                                        alignmentStyleId,
                                        labelSetId
                                    );

                                    // If Add Curves is requested, call AddFreeCurve for all adjacent segments
                                    if (AddCurves)
                                    {
                                        double radius;
                                        // The radius falls back to 50.0 only if parsing fails
                                        // here; the setter normally ensures a positive number.
                                        radius = double.TryParse(CurveRadius, out var r) ? r : 50.0;
                                        Alignment alignment = (Alignment)tr.GetObject(alignmentId, OpenMode.ForWrite);

                                        // Get alignment entities (tangents)
                                        List<int> entityIds = new List<int>();
                                        // Entity ids are copied into a list before any curve is
                                        // inserted, so the loop below pairs only the entities that
                                        // existed right after creation.
                                        foreach (AlignmentEntity alignEntity in alignment.Entities)
                                        {
                                            entityIds.Add(alignEntity.EntityId); // EntityId in alignment entity collection
                                        }

                                        // Iterate over adjacent tangents to insert curves
                                        for (int i = 0; i < entityIds.Count - 1; i++)
                                        {
                                            try
                                            {
                                                // Each consecutive pair gets one arc attempt: with
                                                // entities A, B and C the loop tries A–B, then B–C.
                                                // A pair whose curve cannot be fitted is passed
                                                // over, and the alignment still counts as created.
                                                alignment.Entities.AddFreeCurve(
                                                    entityIds[i],
                                                    entityIds[i + 1],
                                                    radius,
                                                    CurveParamType.Radius,
                                                    false,
                                                    CurveType.Arc
                                                );
                                            }
                                            catch
                                            {
                                                // Safe fallback: leave adjacent line segments disconnected/unchanged if curve calculation fails
                                            }
                                        }
                                    }

                                    // counter advances after a successful create, so the next
                                    // source starts from the following number.
                                    success = true;
                                    successCount++;
                                    counter++;
                                }
                                catch (Exception ex)
                                {
                                    // A name clash is recognized only by the word Duplicate in the
                                    // exception message. Any other error ends the retries for this
                                    // entity, which is then counted as skipped.
                                    if (ex.Message.IndexOf("Duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        // Name conflict, increment counter
                                        counter++;
                                        retryCount++;
                                    }
                                    else
                                    {
                                        ed.WriteMessage($"\n[BatchAlignments] Error creating alignment from handle {selectedId.Handle}: {ex.Message}");
                                        break;
                                    }
                                }
                            }

                            // If all 1000 tries hit duplicates, success stays false and the entity
                            // is skipped.
                            if (success)
                            {
                                // If user requested erase, delete the original source entity
                                if (EraseExisting)
                                {
                                    // The entity was opened for read, so it is upgraded before
                                    // erasing.
                                    entity.UpgradeOpen();
                                    entity.Erase();
                                }

                                // If we created a temporary polyline, delete it since it was consumed by the alignment and alignment is the new output
                                if (createdTempPolyline)
                                {
                                    // The temporary polyline is erased whether creation succeeded
                                    // or failed, so it never stays in the drawing once its
                                    // alignment attempt is done.
                                    Polyline tempPoly = (Polyline)tr.GetObject(targetPolylineId, OpenMode.ForWrite);
                                    tempPoly.Erase();
                                }
                            }
                            else
                            {
                                skipCount++;
                                // If conversion failed, clean up the temp polyline
                                if (createdTempPolyline)
                                {
                                    Polyline tempPoly = (Polyline)tr.GetObject(targetPolylineId, OpenMode.ForWrite);
                                    tempPoly.Erase();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception for this entity is reported and the loop moves on, so
                            // one bad source does not stop the batch.
                            ed.WriteMessage($"\n[BatchAlignments] Warning: Skipped entity (handle {selectedId.Handle}) — {ex.Message}");
                            skipCount++;
                        }
                    }

                    // Failures are caught per entity, so this commit keeps every alignment created
                    // in the batch.
                    tr.Commit();
                    ed.WriteMessage($"\n[BatchAlignments] Complete — {successCount} alignment(s) created, {skipCount} skipped.");
                }
            }

            // Clearing the selection disables Create until the user reselects.
            _selectedObjectIds = Array.Empty<ObjectId>();
            SelectedObjectCount = 0;

            // After a batch the window is hidden and not shown again.
            _hideWindow();
        }
    }
}
