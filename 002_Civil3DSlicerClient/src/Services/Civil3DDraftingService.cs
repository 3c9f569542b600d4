/*
 * Turns the engine's contour loops into closed polylines placed in section or profile views, and
 * finds and erases them again. DrawIfcSection and DrawIfcProfile differ only in the kind tag and
 * in the callback that maps a view point (offset or station, elevation) to drawing X and Y. Both
 * go through Draw, which in one transaction erases what the same IFC drew in the same view, makes
 * sure the layer and the registered application exist, then appends the new polylines. FindTagged
 * is the one lookup shared by drawing, erasing and GetProjectedViewHandles, and it matches on the
 * XData tag that Draw writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Civil3DSlicer.Engine.Dto;

namespace Civil3DSlicer.Client.Services
{
    /// <summary>
    /// Draws the engine's contour loops into section and profile views as closed polylines, and
    /// finds and erases them again. Each polyline is tagged in XData with the kind, the IFC path,
    /// the view's handle (and, for profiles, the alignment's handle), so a redraw for one IFC and
    /// one view first erases what that IFC drew there before. Writes lock the document, because
    /// the palettes are modeless.
    /// </summary>
    public class Civil3DDraftingService
    {
        /// <summary>
        /// Registered application name written as the first XData value; FindTagged only considers
        /// entities whose first value equals it exactly.
        /// </summary>
        private const string RegAppName = "CIVIL3DSLICER";
        /// <summary>
        /// Kind tags stored as the second XData value, so erasing by kind keeps the section and
        /// profile projections of the same IFC apart.
        /// </summary>
        private const string SectionKind = "SECTION";
        private const string ProfileKind = "PROFILE";

        public void DrawIfcSection(StationSliceResult result, string sectionViewHandle, string ifcPath,
            string layer, int color, int lineWeight)
        {
            // The callback receives the loop's x as a section-view offset, because sample-line
            // segments arrive with StartValue set to the offset of their first vertex.
            Draw(result, SectionKind, sectionViewHandle, null, ifcPath, layer, color, lineWeight,
                (view, offset, elevation) =>
                {
                    double x = 0.0, y = 0.0;
                    ((SectionView)view).FindXYAtOffsetAndElevation(offset, elevation, ref x, ref y);
                    return new Point2d(x, y);
                });
        }

        public void DrawIfcProfile(StationSliceResult result, string profileViewHandle, string alignmentHandle,
            string ifcPath, string layer, int color, int lineWeight)
        {
            // Here the loop's x is a station, since alignment segments carry StartValue equal to
            // their start station; the alignment handle is only stored in the tag and is not used
            // for matching.
            Draw(result, ProfileKind, profileViewHandle, alignmentHandle, ifcPath, layer, color, lineWeight,
                (view, station, elevation) =>
                {
                    double x = 0.0, y = 0.0;
                    ((ProfileView)view).FindXYAtStationAndElevation(station, elevation, ref x, ref y);
                    return new Point2d(x, y);
                });
        }

        /// <summary>Erases the section projections of the IFC (null: every IFC) in the view (null: every view).</summary>
        public int EraseIfcSections(string ifcPath, string viewHandle) => Erase(SectionKind, ifcPath, viewHandle);

        /// <summary>Erases the profile projections of the IFC (null: every IFC) in the view (null: every view).</summary>
        public int EraseIfcProfiles(string ifcPath, string viewHandle) => Erase(ProfileKind, ifcPath, viewHandle);

        /// <summary>The handles of the views holding a projection of the IFC (null: of any IFC).</summary>
        public IReadOnlyList<string> GetProjectedViewHandles(string ifcPath)
        {
            Document doc = Civil3DReaderService.ActiveDocument();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Reads only, so no document lock is taken. Kind is null, so section and profile
                // projections both count, and a view holding several polylines appears once.
                var handles = FindTagged(tr, doc.Database, null, ifcPath, null)
                    .Select(t => t.ViewHandle)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                tr.Commit();
                return handles;
            }
        }

        private void Draw(StationSliceResult result, string kind, string viewHandle, string alignmentHandle, string ifcPath,
            string layer, int color, int lineWeight, Func<Entity, double, double, Point2d> toView)
        {
            Document doc = Civil3DReaderService.ActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The view is resolved first, so an unknown or erased handle throws before
                // anything is erased; the transaction is then disposed uncommitted and the drawing
                // is left as it was.
                var view = (Entity)tr.GetObject(Civil3DReaderService.IdOf(doc.Database, viewHandle), OpenMode.ForRead);
                // Erasing the earlier polylines of this IFC in this view inside the same
                // transaction makes a redraw replace them rather than add to them; the filter
                // ignores the alignment handle.
                foreach (var tagged in FindTagged(tr, doc.Database, kind, ifcPath, viewHandle))
                {
                    tagged.Entity.UpgradeOpen();
                    tagged.Entity.Erase();
                }

                EnsureSymbol<LayerTable>(tr, doc.Database.LayerTableId, layer, () => new LayerTableRecord { Name = layer });
                // The registered application must exist before XData naming it is set on the
                // polylines below.
                EnsureSymbol<RegAppTable>(tr, doc.Database.RegAppTableId, RegAppName, () => new RegAppTableRecord { Name = RegAppName });
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                foreach (ContourLoopDto loop in result.ContourLoops)
                {
                    // A loop needs at least two points to make a polyline; shorter loops are
                    // dropped without notice.
                    if (loop.Points.Count < 2)
                        continue;
                    // Closed joins the last vertex back to the first, which matches loops that do
                    // not repeat their first point.
                    var polyline = new Polyline { Closed = true };
                    for (int i = 0; i < loop.Points.Count; i++)
                        polyline.AddVertexAt(i, toView(view, loop.Points[i][0], loop.Points[i][1]), 0, 0, 0);
                    polyline.Layer = layer;
                    polyline.ColorIndex = color;
                    // The integer is cast directly, so the -1 default in IfcFileData gives
                    // ByLayer.
                    polyline.LineWeight = (LineWeight)lineWeight;
                    modelSpace.AppendEntity(polyline);
                    tr.AddNewlyCreatedDBObject(polyline, true);
                    // Tag layout read back by FindTagged: [0] application name, [1] kind, [2] IFC
                    // path, [3] view handle, [4] alignment handle, or an empty string for
                    // sections.
                    polyline.XData = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, kind),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, ifcPath),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, viewHandle),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, alignmentHandle ?? string.Empty));
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Returns how many entities were erased, which is zero when nothing matches; the document
        /// is locked because the call can come from a modeless palette.
        /// </summary>
        private int Erase(string kind, string ifcPath, string viewHandle)
        {
            Document doc = Civil3DReaderService.ActiveDocument();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // FindTagged returns a finished list, so erasing while walking it does not disturb
                // the model-space iteration.
                var tagged = FindTagged(tr, doc.Database, kind, ifcPath, viewHandle);
                foreach (var t in tagged)
                {
                    t.Entity.UpgradeOpen();
                    t.Entity.Erase();
                }
                tr.Commit();
                return tagged.Count;
            }
        }

        /// <summary>Model-space entities tagged by this tool that match every filter given (null matches all).</summary>
        private static List<(Entity Entity, string ViewHandle)> FindTagged(Transaction tr, Database db, string kind, string ifcPath, string viewHandle)
        {
            var found = new List<(Entity, string)>();
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Every model-space entity is opened, so the cost grows with the size of the drawing,
            // not with the number of projections.
            foreach (ObjectId id in modelSpace)
            {
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                TypedValue[] tag = entity.XData?.AsArray();
                // Entities without XData, with fewer than four values, or tagged by another
                // application are skipped.
                if (tag == null || tag.Length < 4 || !Equals(tag[0].Value, RegAppName))
                    continue;
                // Kind is compared exactly, while the IFC path and the view handle ignore letter
                // case, so a path that differs only in case still matches.
                if ((kind == null || Equals(tag[1].Value, kind)) &&
                    (ifcPath == null || string.Equals((string)tag[2].Value, ifcPath, StringComparison.OrdinalIgnoreCase)) &&
                    (viewHandle == null || string.Equals((string)tag[3].Value, viewHandle, StringComparison.OrdinalIgnoreCase)))
                    found.Add((entity, (string)tag[3].Value));
            }
            return found;
        }

        private static void EnsureSymbol<T>(Transaction tr, ObjectId tableId, string name, Func<SymbolTableRecord> create) where T : SymbolTable
        {
            var table = (T)tr.GetObject(tableId, OpenMode.ForRead);
            // A blank name adds nothing, and an existing record is left untouched, so the settings
            // of an existing layer are kept.
            if (string.IsNullOrWhiteSpace(name) || table.Has(name))
                return;
            // The table is upgraded for writing only when a record is actually added.
            table.UpgradeOpen();
            SymbolTableRecord record = create();
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
    }
}
