using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The host has one active document, so tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatchAlignmentProfileTools.Tests
{
    /// <summary>
    /// A drawing laid out through the API stand-in and made the active document, with the command
    /// line's answers queued and its messages captured. The layout: alignment "Main Road" along
    /// y = 0 from x 0 to 50 (stations 0..50), group "SLG" with sample lines at stations 11 and
    /// 20.25 (10 left and right), a section view for each (elevations 95..110), and profile view
    /// "PV" of the whole alignment at (0, 200), elevations 95..110.
    /// </summary>
    internal sealed class TestDrawing
    {
        private readonly StringWriter _output = new StringWriter();

        /// <summary>
        /// Per-user files (licence cache, slicer settings, update stamp) go to a fresh folder, so no
        /// file of the machine's user takes part in a test.
        /// </summary>
        [ModuleInitializer]
        internal static void UseFreshUserFolder()
        {
            string home = Path.Combine(Path.GetTempPath(), "cbs-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }

        public TestDrawing()
        {
            Doc = new Document(Db);
            Doc.Editor.Output = _output;
            Application.DocumentManager.MdiActiveDocument = Doc;

            AlignmentId = Alignment.Create(Db, "Main Road", new List<Point2d> { new Point2d(0, 0), new Point2d(50, 0) }, 0.0);
            GroupId = SampleLineGroup.Create("SLG", AlignmentId);
            SampleLine11 = AddSampleLine("SL-11", 11, new Point3d(0, -100, 0));
            SampleLine20 = AddSampleLine("SL-20", 20.25, new Point3d(30, -100, 0));
            var styles = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(Db).Styles;
            ProfileViewId = ProfileView.Create(AlignmentId, new Point3d(0, 200, 0), "PV",
                styles.ProfileViewBandSetStyles["Standard"], styles.ProfileViewStyles["Standard"]);
            var profileView = Open<ProfileView>(ProfileViewId);
            profileView.ElevationMin = 95;
            profileView.ElevationMax = 110;
        }

        public Database Db { get; } = new Database();
        public Document Doc { get; }
        public ObjectId AlignmentId { get; }
        public ObjectId GroupId { get; }
        public ObjectId SampleLine11 { get; }
        public ObjectId SampleLine20 { get; }
        public ObjectId ProfileViewId { get; }

        public string Output => _output.ToString();

        /// <summary>Queues the lines the next prompts read.</summary>
        public void Answer(params string[] lines) => Doc.Editor.Input = new StringReader(string.Join("\n", lines) + "\n");

        public T Open<T>(ObjectId id) where T : DBObject =>
            (T)Db.TransactionManager.StartTransaction().GetObject(id, OpenMode.ForRead);

        public ObjectId AddSampleLine(string name, double station, Point3d sectionViewOrigin)
        {
            ObjectId id = SampleLine.Create(name, GroupId, station, 10, 10);
            var view = Open<SectionView>(SectionView.Create(name + " section", id, sectionViewOrigin));
            view.ElevationMin = 95;
            view.ElevationMax = 110;
            return id;
        }

        public IEnumerable<T> InModelSpace<T>() where T : DBObject =>
            Open<BlockTableRecord>(Db.CurrentSpaceId).Select(id => Open<DBObject>(id)).OfType<T>().ToList();

        public ObjectId SectionViewOf(ObjectId sampleLineId) => Open<SampleLine>(sampleLineId).GetSectionViewIds()[0];

        public static string HandleOf(ObjectId id) => id.Handle.ToString();
    }
}
