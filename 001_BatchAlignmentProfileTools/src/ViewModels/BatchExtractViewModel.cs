/*
 * Drives a batch extraction of polylines from Civil 3D alignments, profiles or sections into model
 * space. The comma-separated offset text is parsed into OffsetStyleConfig rows, each with a side
 * label, layer and colour. The extract command hides the window and keeps prompting for source
 * objects until a prompt returns anything other than OK. Each pick gets its own document lock and
 * transaction, is dispatched on SelectedMode, and writes one styled polyline per config that
 * yields geometry. Geometry comes from GeometryExtractionService, and profile and section picks
 * first need a matching view object found in model space.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using BatchAlignmentProfileTools.Core;
using BatchAlignmentProfileTools.Models;
using Section = Autodesk.Civil.DatabaseServices.Section;

namespace BatchAlignmentProfileTools.ViewModels
{
    public class BatchExtractViewModel : ViewModelBase
    {
        /// <summary>
        /// Called to hide the window while the command line prompts for picks; _showWindow restores
        /// it in ExecuteExtract's finally block, so it runs even when extraction throws.
        /// </summary>
        private readonly Action _hideWindow;
        private readonly Action _showWindow;

        /// <summary>
        /// The default "0" produces a single baseline config when the constructor first calls
        /// UpdateStyleConfigurations.
        /// </summary>
        private string _offsetsInput = "0";
        /// <summary>
        /// Raw text as typed; TessellationValue turns it into a number and falls back to 0.5 when
        /// it is invalid.
        /// </summary>
        private string _tessellationInterval = "0.5";
        private ExtractionMode _selectedMode;
        private OffsetMethod _selectedOffsetMethod;

        public ExtractionMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                // Configs are rebuilt only when the value actually changes, because side labels
                // depend on the mode ("Left"/"Right" versus "Bottom"/"Top").
                if (SetProperty(ref _selectedMode, value))
                {
                    UpdateStyleConfigurations();
                    OnPropertyChanged(nameof(IsOffsetMethodVisible));
                    OnPropertyChanged(nameof(IsTessellationVisible));
                }
            }
        }

        public OffsetMethod SelectedOffsetMethod
        {
            get => _selectedOffsetMethod;
            set => SetProperty(ref _selectedOffsetMethod, value);
        }

        /// <summary>
        /// Offset method only matters for profile and section picks; the alignment path always uses
        /// the extraction service's own offset handling.
        /// </summary>
        public bool IsOffsetMethodVisible => SelectedMode == ExtractionMode.Profile || SelectedMode == ExtractionMode.Section;
        public bool IsTessellationVisible => SelectedMode != ExtractionMode.Section;

        public string OffsetsInput
        {
            get => _offsetsInput;
            set
            {
                if (SetProperty(ref _offsetsInput, value))
                {
                    UpdateStyleConfigurations();
                }
            }
        }

        public string TessellationInterval
        {
            get => _tessellationInterval;
            set
            {
                // The text is stored and change notifications are raised before validation, so
                // invalid input stays in the field and TessellationValue reports the 0.5 fallback.
                // For example, "1,5" becomes 1.5, which is above 1.0, so the setter throws after
                // storing the text.
                _tessellationInterval = value;
                OnPropertyChanged(nameof(TessellationInterval));
                OnPropertyChanged(nameof(TessellationValue));

                if (string.IsNullOrWhiteSpace(value) || !TryParseTessellation(value, out double parsed) || parsed < 0.1 || parsed > 1.0)
                {
                    throw new ArgumentException("Must be between 0.1 and 1.0");
                }
            }
        }

        public double TessellationValue
        {
            get
            {
                // Extraction reads this value, not the raw text, so any unparseable or
                // out-of-range text silently extracts at 0.5.
                return TryParseTessellation(_tessellationInterval, out double parsed) && parsed >= 0.1 && parsed <= 1.0
                    ? parsed
                    : 0.5;
            }
        }

        /// <summary>
        /// Replacing commas with dots lets "0,25" parse as 0.25 under the invariant culture.
        /// Offsets are split on commas, so this leniency does not apply to OffsetsInput.
        /// </summary>
        private static bool TryParseTessellation(string value, out double result)
        {
            return double.TryParse(
                value.Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        public ObservableCollection<OffsetStyleConfig> StyleConfigurations { get; } = new ObservableCollection<OffsetStyleConfig>();

        public ICommand ExecuteExtractCommand { get; }

        public BatchExtractViewModel(Action hideWindow, Action showWindow)
        {
            _hideWindow = hideWindow ?? throw new ArgumentNullException(nameof(hideWindow));
            _showWindow = showWindow ?? throw new ArgumentNullException(nameof(showWindow));

            // The command is enabled only while at least one offset parsed; empty or fully invalid
            // offset text disables it.
            ExecuteExtractCommand = new RelayCommand(_ => ExecuteExtract(), _ => StyleConfigurations.Count > 0);

            UpdateStyleConfigurations();
        }

        public void UpdateStyleConfigurations()
        {
            // Existing configs are keyed by offset distance so that layer and colour choices
            // survive a re-parse. If two rows share a distance, only the first is kept.
            var existingConfigs = new System.Collections.Generic.Dictionary<double, OffsetStyleConfig>();
            foreach (var config in StyleConfigurations)
            {
                if (!existingConfigs.ContainsKey(config.OffsetDistance))
                    existingConfigs[config.OffsetDistance] = config;
            }

            // The list is cleared before re-parsing, so blank offset text leaves it empty and the
            // command disabled.
            StyleConfigurations.Clear();

            if (string.IsNullOrWhiteSpace(OffsetsInput))
            {
                return;
            }

            // Each comma-separated part that parses becomes one row in input order. Unparseable
            // parts are skipped silently, and a repeated offset that matches a kept config adds
            // the same instance twice. Example in Alignment mode: "-2, 0, 3.5" gives Left, Center
            // and Right, with layers EXTRACT_LEFT, EXTRACT_CENTER and EXTRACT_RIGHT.
            string[] parts = OffsetsInput.Split(',');
            foreach (var part in parts)
            {
                if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double offset))
                {
                    string sideLabel = ResolveSideLabel(offset);
                    if (existingConfigs.TryGetValue(offset, out var existing))
                    {
                        // A reused config gets the new side label but keeps its old Layer, so
                        // after a mode change its layer name can still carry the previous mode's
                        // label.
                        existing.SideLabel = sideLabel;
                        StyleConfigurations.Add(existing);
                    }
                    else
                    {
                        StyleConfigurations.Add(new OffsetStyleConfig
                        {
                            OffsetDistance = offset,
                            SideLabel = sideLabel,
                            Layer = $"EXTRACT_{sideLabel.ToUpperInvariant()}"
                        });
                    }
                }
            }
        }

        private bool CanExecuteExtract()
        {
            return StyleConfigurations.Count > 0;
        }

        private void ExecuteExtract()
        {
            if (!CanExecuteExtract())
            {
                return;
            }

            // Without an active document the method returns before hiding the window, so the
            // window stays visible.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            _hideWindow.Invoke();

            try
            {
                Editor ed = doc.Editor;
                int totalCreated = 0;

                // Each pass handles one pick. The loop only ends when a prompt returns a non-OK
                // status, or when an exception jumps to the catch.
                while (true)
                {
                    PromptEntityResult pickResult = PromptForSourceEntity(ed);
                    // Cancel (ESC), None and Error all end the batch, because any status other
                    // than OK breaks.
                    if (pickResult.Status == PromptStatus.Cancel || pickResult.Status != PromptStatus.OK)
                        break;

                    // Drawing edits made from the window's handler rather than a registered
                    // command need an explicit document lock, taken here once per pick.
                    using (doc.LockDocument())
                    {
                        // One transaction per pick commits that pick's polylines together. If
                        // extraction throws, the uncommitted transaction is disposed and that
                        // pick's objects are discarded, while earlier picks stay committed.
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                            int createdThisIteration = 0;

                            switch (SelectedMode)
                            {
                                case ExtractionMode.Alignment:
                                    createdThisIteration = RunAlignmentExtract(tr, doc.Database, modelSpace, pickResult.ObjectId);
                                    break;
                                case ExtractionMode.Profile:
                                    createdThisIteration = RunProfileExtract(tr, doc.Database, modelSpace, pickResult);
                                    break;
                                case ExtractionMode.Section:
                                    createdThisIteration = RunSectionExtract(tr, doc.Database, modelSpace, pickResult);
                                    break;
                            }

                            // The commit runs even when nothing was created, for instance when no
                            // matching view was found.
                            tr.Commit();
                            totalCreated += createdThisIteration;
                            ed.WriteMessage($"\n[Batch Extract] Extracted {createdThisIteration} polyline(s). Select next object or press ESC.");
                        }
                    }
                }

                if (totalCreated > 0)
                {
                    ed.WriteMessage($"\n[Batch Extract] Done — {totalCreated} total polyline(s) written to model space.");
                }
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage($"\n[BatchExtractViewModel] ExecuteExtract failed: {ex.Message}");
            }
            finally
            {
                _showWindow.Invoke();
            }
        }

        private PromptEntityResult PromptForSourceEntity(Editor ed)
        {
            PromptEntityOptions options;

            // AddAllowedClass with exactMatch false also accepts classes derived from the listed
            // type. The default branch sets no class filter at all.
            switch (SelectedMode)
            {
                case ExtractionMode.Alignment:
                    options = new PromptEntityOptions("\nSelect source Alignment (or press ESC to finish): ");
                    options.SetRejectMessage("\nPlease select a Civil 3D Alignment.");
                    options.AddAllowedClass(typeof(Alignment), false);
                    break;
                case ExtractionMode.Profile:
                    options = new PromptEntityOptions("\nSelect source Profile (or press ESC to finish): ");
                    options.SetRejectMessage("\nPlease select a Civil 3D Profile.");
                    options.AddAllowedClass(typeof(Profile), false);
                    break;
                case ExtractionMode.Section:
                    options = new PromptEntityOptions("\nSelect source Section (or press ESC to finish): ");
                    options.SetRejectMessage("\nPlease select a Civil 3D Section.");
                    options.AddAllowedClass(typeof(Section), false);
                    break;
                default:
                    options = new PromptEntityOptions("\nSelect source object: ");
                    break;
            }

            return ed.GetEntity(options);
        }

        private int RunAlignmentExtract(Transaction tr, Database db, BlockTableRecord modelSpace, ObjectId alignId)
        {
            // Alignment mode always spans the alignment's full station range and passes the signed
            // offset straight to the service.
            Alignment align = (Alignment)tr.GetObject(alignId, OpenMode.ForRead);

            double startStation = align.StartingStation;
            double endStation = align.EndingStation;
            int count = 0;

            foreach (var config in StyleConfigurations)
            {
                Polyline addedPline = GeometryExtractionService.ExtractFromAlignment(tr, align, startStation, endStation, TessellationValue, config.OffsetDistance);
                // A null result from the service is skipped and not counted.
                if (addedPline != null)
                {
                    ApplyStyleAndAdd(tr, db, modelSpace, addedPline, config);
                    count++;
                }
            }
            return count;
        }

        private int RunProfileExtract(Transaction tr, Database db, BlockTableRecord modelSpace, PromptEntityResult pickResult)
        {
            Profile prof = (Profile)tr.GetObject(pickResult.ObjectId, OpenMode.ForRead);

            ObjectId alignId = prof.AlignmentId;
            Point3d pickPt = pickResult.PickedPoint;

            // Find a ProfileView containing the pick point
            ProfileView pv = null;
            // The view search has two passes. The first takes a profile view of the same alignment
            // whose extents, padded by one drawing unit on each side, contain the pick point. The
            // second takes the first view of that alignment in model-space enumeration order. Only
            // model space is scanned.
            Autodesk.AutoCAD.Runtime.RXClass pvClass = RXObject.GetClass(typeof(ProfileView));
            foreach (ObjectId id in modelSpace)
            {
                if (id.ObjectClass.IsDerivedFrom(pvClass))
                {
                    ProfileView candidate = (ProfileView)tr.GetObject(id, OpenMode.ForRead);
                    if (candidate.AlignmentId == alignId)
                    {
                        Extents3d bounds = candidate.GeometricExtents;
                        if (pickPt.X >= bounds.MinPoint.X - 1.0 && pickPt.X <= bounds.MaxPoint.X + 1.0 &&
                            pickPt.Y >= bounds.MinPoint.Y - 1.0 && pickPt.Y <= bounds.MaxPoint.Y + 1.0)
                        {
                            pv = candidate;
                            break;
                        }
                    }
                }
            }

            if (pv == null)
            {
                foreach (ObjectId id in modelSpace)
                {
                    if (id.ObjectClass.IsDerivedFrom(pvClass))
                    {
                        ProfileView candidate = (ProfileView)tr.GetObject(id, OpenMode.ForRead);
                        if (candidate.AlignmentId == alignId)
                        {
                            pv = candidate;
                            break;
                        }
                    }
                }
            }

            // Fail if no ProfileView exists for this alignment — do NOT fall back to prof.StartingStation
            if (pv == null) return 0;

            // The station range comes from the view, so the extracted polyline covers what the
            // view shows rather than the profile's own extent.
            double startStation = pv.StationStart;
            double endStation = pv.StationEnd;
            int count = 0;

            // With VerticalTranslation the service applies each offset itself. Otherwise one
            // zero-offset base polyline is built and offset with GetOffsetCurves.
            if (SelectedOffsetMethod == OffsetMethod.VerticalTranslation)
            {
                // Extract each offset directly within the ProfileView
                foreach (var config in StyleConfigurations)
                {
                    Polyline addedPline = GeometryExtractionService.ExtractFromProfile(tr, prof, pv, startStation, endStation, TessellationValue, config.OffsetDistance);
                    if (addedPline != null)
                    {
                        ApplyStyleAndAdd(tr, db, modelSpace, addedPline, config);
                        count++;
                    }
                }
            }
            else
            {
                // Compute true perpendicular offsets using Curve.GetOffsetCurves
                // Get a base pline at offset 0
                Polyline basePline = GeometryExtractionService.ExtractFromProfile(tr, prof, pv, startStation, endStation, TessellationValue, 0.0);
                // If the base polyline cannot be built, no offsets are produced for this pick.
                if (basePline == null) return 0;

                foreach (var config in StyleConfigurations)
                {
                    // The offset sign is negated before GetOffsetCurves, so a config's sign
                    // follows that call's convention reversed.
                    Polyline computedOffsetPline = GetOffsetOrClone(basePline, -config.OffsetDistance);
                    if (computedOffsetPline != null)
                    {
                        ApplyStyleAndAdd(tr, db, modelSpace, computedOffsetPline, config);
                        count++;
                    }
                }
                // The base polyline is never added to the database, so it is disposed here. Each
                // added result is a separate clone or offset curve.
                basePline.Dispose();
            }

            return count;
        }

        private int RunSectionExtract(Transaction tr, Database db, BlockTableRecord modelSpace, PromptEntityResult pickResult)
        {
            // Sections use the same two-pass search as profiles, matching views by sample line
            // instead of by alignment.
            Section section = (Section)tr.GetObject(pickResult.ObjectId, OpenMode.ForRead);

            ObjectId sampleLineId = section.SampleLineId;
            Point3d pickPt = pickResult.PickedPoint;

            // Find a SectionView containing the pick point
            SectionView sv = null;
            Autodesk.AutoCAD.Runtime.RXClass svClass = RXObject.GetClass(typeof(SectionView));
            foreach (ObjectId id in modelSpace)
            {
                if (id.ObjectClass.IsDerivedFrom(svClass))
                {
                    SectionView candidate = (SectionView)tr.GetObject(id, OpenMode.ForRead);
                    if (candidate.SampleLineId == sampleLineId)
                    {
                        Extents3d bounds = candidate.GeometricExtents;
                        if (pickPt.X >= bounds.MinPoint.X - 1.0 && pickPt.X <= bounds.MaxPoint.X + 1.0 &&
                            pickPt.Y >= bounds.MinPoint.Y - 1.0 && pickPt.Y <= bounds.MaxPoint.Y + 1.0)
                        {
                            sv = candidate;
                            break;
                        }
                    }
                }
            }

            if (sv == null)
            {
                foreach (ObjectId id in modelSpace)
                {
                    if (id.ObjectClass.IsDerivedFrom(svClass))
                    {
                        SectionView candidate = (SectionView)tr.GetObject(id, OpenMode.ForRead);
                        if (candidate.SampleLineId == sampleLineId)
                        {
                            sv = candidate;
                            break;
                        }
                    }
                }
            }

            if (sv == null) return 0;

            // The view's left and right offsets bound the extracted width, much as station start
            // and end do for profiles.
            double offsetLeft = sv.OffsetLeft;
            double offsetRight = sv.OffsetRight;
            int count = 0;

            if (SelectedOffsetMethod == OffsetMethod.VerticalTranslation)
            {
                foreach (var config in StyleConfigurations)
                {
                    Polyline addedPline = GeometryExtractionService.ExtractFromSection(tr, section, sv, offsetLeft, offsetRight, TessellationValue, config.OffsetDistance);
                    if (addedPline != null)
                    {
                        ApplyStyleAndAdd(tr, db, modelSpace, addedPline, config);
                        count++;
                    }
                }
            }
            else
            {
                Polyline basePline = GeometryExtractionService.ExtractFromSection(tr, section, sv, offsetLeft, offsetRight, TessellationValue, 0.0);
                if (basePline == null) return 0;

                foreach (var config in StyleConfigurations)
                {
                    Polyline computedOffsetPline = GetOffsetOrClone(basePline, -config.OffsetDistance);
                    if (computedOffsetPline != null)
                    {
                        ApplyStyleAndAdd(tr, db, modelSpace, computedOffsetPline, config);
                        count++;
                    }
                }
                basePline.Dispose();
            }

            return count;
        }

        private static Polyline? GetOffsetOrClone(Polyline @base, double offset)
        {
            // A near-zero offset returns a clone instead of calling GetOffsetCurves, so the caller
            // can still dispose the base without affecting the added entity.
            if (Math.Abs(offset) < 1e-9)
                return (Polyline)@base.Clone();

            // GetOffsetCurves can return several pieces. Only the longest Polyline is kept, and
            // every other object is disposed. For example, pieces of length 12 then 40 keep 40 and
            // dispose 12. The method returns null when no piece is a Polyline.
            DBObjectCollection results = @base.GetOffsetCurves(offset);
            Polyline? best = null;
            double bestLen = -1.0;
            
            foreach (DBObject obj in results)
            {
                if (obj is Polyline pl && pl.Length > bestLen)
                {
                    best?.Dispose();
                    best = pl;
                    bestLen = pl.Length;
                }
                else
                {
                    obj.Dispose();
                }
            }
            results.Dispose();
            return best;
        }

        private static void ApplyStyleAndAdd(Transaction tr, Database db, BlockTableRecord modelSpace, Polyline pline, OffsetStyleConfig config)
        {
            // The layer must exist before it is assigned, because setting Layer to a name missing
            // from the layer table fails.
            EnsureLayer(tr, db, config.Layer);

            pline.Layer = config.Layer;
            // The colour is applied as an ACI index taken from the config's selected colour.
            pline.ColorIndex = config.SelectedColor.Index;

            // Appending to model space and registering with the transaction gives the transaction
            // ownership of the entity, so it is saved on commit.
            modelSpace.AppendEntity(pline);
            tr.AddNewlyCreatedDBObject(pline, true);
        }

        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            // A blank name returns without creating a layer.
            if (string.IsNullOrWhiteSpace(layerName)) return;

            // The table is opened for read and upgraded only when a new layer has to be added, so
            // existing layers cost no write open.
            LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName)) return;

            layerTable.UpgradeOpen();
            LayerTableRecord newLayer = new LayerTableRecord { Name = layerName };
            layerTable.Add(newLayer);
            tr.AddNewlyCreatedDBObject(newLayer, true);
        }

        private string ResolveSideLabel(double offset)
        {
            // Offsets within 1e-9 of zero count as the baseline, the same threshold
            // GetOffsetOrClone uses.
            bool isBaseline = Math.Abs(offset) < 1e-9;
            
            if (SelectedMode == ExtractionMode.Alignment)
            {
                return isBaseline ? "Center" : (offset < 0 ? "Left" : "Right");
            }
            else
            {
                // Profile and Section modes label by vertical sense, so -1.5 gives "Bottom" and 2
                // gives "Top". Alignment mode labels by side instead.
                return isBaseline ? "Main" : (offset < 0 ? "Bottom" : "Top");
            }
        }
    }
}
