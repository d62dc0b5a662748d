/*
 * Tests that drive the plug-in's commands through a Session: each test builds the drawing it needs
 * with the shared Drawing helpers and the private ones below, runs command names and their answers
 * through Session.Run, then checks the returned output, the implied selection, block contents,
 * layer state or xrecords. Commands that pick leave their result as the pickfirst set, which
 * Selected reads back. The two config tests share one file on disk and delete it before or after
 * use. The last test calls the layer script framework directly instead of going through a command.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static Acad_Tool.Tests.Drawing;

namespace Acad_Tool.Tests
{
    // Jobs of src/Acad_Tool/Acad_Tool.cs and src/Acad_Tool/Tools/Program.cs: fence, find-block and layer scripts.
    public class FenceFindLayerScriptTests
    {
        /// <summary>
        /// Fixed path shared by the two config tests. Each deletes it at the end, so neither relies
        /// on what the other left behind.
        /// </summary>
        private const string IndexConfig = "C:\\CPConfiguration\\index.config.txt";

        // A block definition holding the given entities.
        private static ObjectId Define(Database db, string name, params Entity[] entities)
        {
            // Opens its own transaction, adds a new block table record under the given name, and
            // appends each entity to it. The entities must be new objects not yet in a database.
            // Everything is committed before the definition's id is returned.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord btr = new BlockTableRecord { Name = name };
                ObjectId id = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                foreach (Entity ent in entities)
                {
                    btr.AppendEntity(ent);
                    tr.AddNewlyCreatedDBObject(ent, true);
                }
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// Opens the object for write in a separate transaction, casts it to T and commits whatever
        /// the delegate changed. If T does not match the object's type, the cast throws before any
        /// change is made.
        /// </summary>
        private static void Edit<T>(ObjectId id, Action<T> change) where T : DBObject
        {
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                change((T)tr.GetObject(id, OpenMode.ForWrite));
                tr.Commit();
            }
        }

        /// <summary>
        /// Follows a reference to its definition and lists that definition's entities. Erased ones
        /// are filtered out, so marks that a command has erased are not counted.
        /// </summary>
        private static List<Entity> Contents(ObjectId blockRef)
        {
            BlockTableRecord def = Get<BlockTableRecord>(Get<BlockReference>(blockRef).BlockTableRecord);
            return def.Cast<ObjectId>().Select(id => Get<Entity>(id)).Where(e => !e.IsErased).ToList();
        }

        private static bool Inclined(ObjectId id)
        {
            // Reads the first value of the reference's "Inclined" xrecord and converts it to a
            // bool. INCA and INCD set and clear this flag.
            return Convert.ToBoolean(Xrecord_Functions.Xrecord_Handler.GetXrecord(id, "Inclined").AsArray()[0].Value);
        }

        private static ObjectId[] Selected(Session s)
        {
            // Commands that select leave their result as the implied selection. The tests compare
            // these ids in order.
            return s.Document.Editor.SelectImplied().Value.GetObjectIds();
        }

        private static ObjectId Layer(Database db, string name)
        {
            // GetLayer gives the name used to index the layer table. The tests also call this to
            // get a layer that exists, for example the UNUSED layer that FD is expected to purge.
            return Get<LayerTable>(db.LayerTableId)[Layer_Functions.Layer_Handler.GetLayer(db, name)];
        }

        [Fact]
        public void Fmb_selects_the_mirrored_references()
        {
            // A Y scale of -1 mirrors the second reference. The unmirrored one at the origin
            // checks that FMB selects only the mirrored reference.
            using (Session s = new Session())
            {
                ObjectId plain = Insert(s.Database, "EL", new Point3d(0, 0, 0));
                ObjectId mirrored = Insert(s.Database, "EL", new Point3d(500, 0, 0));
                Edit<BlockReference>(mirrored, br => br.ScaleFactors = new Scale3d(1, -1, 1));
                s.Run("FMB");
                Assert.Equal(new[] { mirrored }, Selected(s));
            }
        }

        [Fact]
        public void Fpp_lays_a_box_along_the_horizontal_line_between_the_points()
        {
            using (Session s = new Session())
            {
                // The points are 100 apart in Y, and the second is 500 higher. The box comes out 3
                // thick (X 7 to 10), 100 long (Y 10 to 110) and 100 high from Z 0, not 500, so its
                // volume is 3 × 100 × 100 = 30000.
                s.Run("FPP", "10,10,0", "10,110,500");
                Solid3d box = ModelSpace<Solid3d>(s.Database).Single();
                Extents3d ext = box.GeometricExtents;
                Assert.True(ext.MinPoint.IsEqualTo(new Point3d(7, 10, 0)), ext.ToString());
                Assert.True(ext.MaxPoint.IsEqualTo(new Point3d(10, 110, 100)), ext.ToString());
                Assert.Equal(3 * 100 * 100, box.MassProperties.Volume, 6);

                // The UCS is turned so its X axis is world Y. The second FPP then runs under a
                // non-world UCS.
                s.Run("UCS 0,0,0 0,1,0 -1,0,0");
                Matrix3d ucs = s.Document.Editor.CurrentUserCoordinateSystem;
                // These points differ only in Z, so there is no horizontal line between them. The
                // command prints "Program Exited", leaves the current UCS as it was and adds no
                // second box.
                Assert.Contains("Program Exited", s.Run("FPP", "10,10,0", "10,10,500"));
                Assert.True(ucs.IsEqualTo(s.Document.Editor.CurrentUserCoordinateSystem));
                Assert.Single(ModelSpace<Solid3d>(s.Database));
            }
        }

        [Fact]
        public void Fd_purges_sets_layer_zero_and_views_from_the_top()
        {
            using (Session s = new Session())
            {
                // A used block on a used layer should survive the purge, while the unused block
                // and the unused layer make up the two purged objects. SPARE is made current so
                // the test can see FD switch the current layer back to 0.
                ObjectId used = Insert(s.Database, "USED", new Point3d(0, 0, 0));
                Edit<BlockReference>(used, br => br.Layer = Layer_Functions.Layer_Handler.GetLayer(s.Database, "KEPT"));
                DefineBlock(s.Database, "UNUSED");
                Layer(s.Database, "UNUSED");
                s.Database.Clayer = Layer(s.Database, "SPARE");
                string output = s.Run("FD");
                Assert.Contains("Purged 2 objects", output);
                BlockTable bt = Get<BlockTable>(s.Database.BlockTableId);
                LayerTable lt = Get<LayerTable>(s.Database.LayerTableId);
                Assert.False(bt.Has("UNUSED") || lt.Has("UNUSED"));
                Assert.True(bt.Has("USED") && lt.Has("KEPT"));
                Assert.Equal(s.Database.LayerZero, s.Database.Clayer);
                ViewportTable vt = Get<ViewportTable>(s.Database.ViewportTableId);
                // A view direction of +Z on the active viewport is the view from the top.
                Assert.Equal(Vector3d.ZAxis, Get<ViewportTableRecord>(vt["*Active"]).ViewDirection);
            }
        }

        [Fact]
        public void Fe_inserts_the_door_and_its_lock_at_the_picked_point()
        {
            using (Session s = new Session())
            {
                // The answers are width 1000, height 2100, CW, the XLOCK lock, the insertion point
                // 500,500 and a direction point 500,900. Going from the first point to the second
                // is straight up in +Y, which is why each reference has a rotation of π/2.
                s.Run("FE", "1000", "2100", "CW", "XLOCK", "500,500", "500,900");
                List<BlockReference> refs = ModelSpace<BlockReference>(s.Database);
                // On Linux the lock block is named after the whole Windows path of its drawing (a plain file name there).
                Assert.Equal(2, refs.Count);
                Assert.Contains(refs, r => r.Name == "D10-XXX150A_L1000_H2000");
                Assert.Contains(refs, r => r.Name.EndsWith("\\Fencing\\L66-21-L-Axelent"));
                foreach (BlockReference br in refs)
                {
                    Assert.Equal(new Point3d(500, 500, 0), br.Position);
                    Assert.Equal(Math.PI / 2, br.Rotation, 9);
                    Assert.Equal("TELROLOR_DET_FEN", br.Layer);
                }
            }
        }

        [Fact]
        public void Inca_marks_a_sloped_conveyor_once()
        {
            using (Session s = new Session())
            {
                // The conveyor definition holds a 1000 long centre line along X on the centre-line
                // layer, plus a nested drive station reference.
                Polyline center = new Polyline { Layer = "TELROLOR_BLK_DET_Center lines" };
                center.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                center.AddVertexAt(1, new Point2d(1000, 0), 0, 0, 0);
                ObjectId drive = DefineBlock(s.Database, "BB_DriveStation_T1_W600_L300_A");
                Define(s.Database, "BB_CONV", center, new BlockReference(Point3d.Origin, drive));
                ObjectId conveyor = Insert(s.Database, "BB_CONV", new Point3d(0, 0, 0));
                // Rotating by -0.2 rad about Y tilts the reference out of the XY plane, which
                // makes it a sloped conveyor.
                Edit<BlockReference>(conveyor, br => br.TransformBy(Matrix3d.Rotation(-0.2, Vector3d.YAxis, Point3d.Origin)));

                // Running INCA twice checks that the second run adds no more marks. The runner
                // reports that it keeps cmd_inca_bb as the INCA command.
                s.Run("INCA");
                s.Run("INCA");
                Assert.Contains("keeping Acad_Tool.Program.cmd_inca_bb", s.Output);
                List<Line> marks = Contents(conveyor).OfType<Line>().Where(l => l.Layer == "BGH_BLK_DET_INCLINE-MARK").ToList();
                // The two marks form a V in the definition's own coordinates. Each starts 300 to
                // one side at X 145, and both meet at X 855 on the centre line, 10 above it.
                Assert.Equal(2, marks.Count);
                Assert.Equal(new Point3d(145, 300, 10), marks[0].StartPoint);
                Assert.Equal(new Point3d(145, -300, 10), marks[1].StartPoint);
                Assert.All(marks, l => Assert.Equal(new Point3d(855, 0, 10), l.EndPoint));
                Assert.True(Inclined(conveyor));
            }
        }

        // INCA runs cmd_inca_bb (the runner keeps the first INCA), so Tools/Program.cs's cmdINCA is called directly.
        [Fact]
        public void Cmdinca_marks_a_shared_definition_once()
        {
            using (Session s = new Session())
            {
                // Both references use the same BB_CONV definition, and each is tilted about its
                // own insertion point.
                ObjectId a = Conveyor(s.Database, "BB_CONV", "ConveyorModelStraight", 1000, Point3d.Origin);
                ObjectId b = Conveyor(s.Database, "BB_CONV", "ConveyorModelStraight", 1000, new Point3d(0, 2000, 0));
                Edit<BlockReference>(a, br => br.TransformBy(Matrix3d.Rotation(-0.2, Vector3d.YAxis, br.Position)));
                Edit<BlockReference>(b, br => br.TransformBy(Matrix3d.Rotation(-0.2, Vector3d.YAxis, br.Position)));
                new Program().cmdINCA();
                // The marks are added to the shared definition. Two non-zero-layer lines means it
                // was marked once even though two sloped references point to it, and both
                // references still get the flag.
                Assert.Equal(2, Contents(a).OfType<Line>().Count(l => l.Layer != "0"));
                Assert.True(Inclined(a) && Inclined(b));
            }
        }

        [Fact]
        public void Incd_erases_the_marks_and_clears_the_flag()
        {
            using (Session s = new Session())
            {
                // The definition holds a plain line on layer 0 and one mark on the mark layer. The
                // xrecord below flags the reference as inclined.
                Define(s.Database, "BB_CONV", new Line(new Point3d(0, 0, 0), new Point3d(1000, 0, 0)),
                    new Line(new Point3d(0, 0, 10), new Point3d(500, 0, 10)) { Layer = "BGH_BLK_DET_INCLINE-MARK" });
                ObjectId conveyor = Insert(s.Database, "BB_CONV", new Point3d(0, 0, 0));
                Xrecord_Functions.Xrecord_Handler.SetXrecord(conveyor, "Inclined",
                    new ResultBuffer(new TypedValue((int)DxfCode.Bool, true)));
                s.Run("INCD");
                // After INCD, only the layer 0 line is left among the non-erased entities, and the
                // flag reads false.
                Assert.Equal("0", Contents(conveyor).Single().Layer);
                Assert.False(Inclined(conveyor));
            }
        }

        [Fact]
        public void Incasta_marks_each_stair_definition_once()
        {
            using (Session s = new Session())
            {
                // Two references share one stair definition, and a third stair of another size
                // already carries two marks.
                ObjectId first = Insert(s.Database, "Steel-Stair_H1000_Angle45_W800", new Point3d(0, 0, 0));
                ObjectId second = Insert(s.Database, "Steel-Stair_H1000_Angle45_W800", new Point3d(2000, 0, 0));
                // Creates the mark layer so the pre-made marks below can be put on it.
                Layer_Functions.Layer_Handler.GetLayer(s.Database, "BGH_BLK_DET_INCLINE-MARK");
                ObjectId marked = Insert(s.Database, "Steel-Stair_H500_Angle30_W600", new Point3d(5000, 0, 0));
                for (int i = 0; i < 2; i++)
                {
                    // The loop runs twice, giving the marked stair its two existing marks.
                    AddTo(Get<BlockReference>(marked).BlockTableRecord, new Line(Point3d.Origin, new Point3d(10, 0, 0)) { Layer = "BGH_BLK_DET_INCLINE-MARK" });
                }
                s.Run("INCASTA");
                Assert.Equal(2, Contents(marked).OfType<Line>().Count(l => l.Layer != "0")); // its marks are found, whatever the case
                List<Line> marks = Contents(first).OfType<Line>().Where(l => l.Layer != "0").ToList();
                Assert.Equal(2, marks.Count);
                // The marks start 400 to either side at the stair's base and both end at (1000, 0,
                // 1000). Only two marks are in the definition shared by first and second.
                Assert.Equal(new Point3d(0, 400, 0), marks[0].StartPoint);
                Assert.Equal(new Point3d(0, -400, 0), marks[1].StartPoint);
                Assert.All(marks, l => Assert.True(l.EndPoint.IsEqualTo(new Point3d(1000, 0, 1000)), l.EndPoint.ToString()));
                Assert.True(Inclined(first) && Inclined(second));
            }
        }

        [Fact]
        public void Info_prints_the_block_name_or_the_xref_kind()
        {
            using (Session s = new Session())
            {
                ObjectId pump = Insert(s.Database, "PUMP", new Point3d(0, 0, 0));
                ObjectId xref = Insert(s.Database, "XR", new Point3d(0, 0, 0));
                // Giving the XR definition a path and the overlay flag turns it into an overlay
                // external reference. INFO then reports its kind instead of its name.
                Edit<BlockTableRecord>(Get<BlockReference>(xref).BlockTableRecord, btr =>
                {
                    btr.PathName = "xr.dwg";
                    btr.IsFromOverlayReference = true;
                });
                Assert.Contains("Name : PUMP", s.Run("INFO", H(pump)));
                Assert.Contains("XR is a overlay reference", s.Run("INFO", H(xref)));
            }
        }

        [Fact]
        public void Indexconfig_writes_the_default_file_when_absent()
        {
            // Deleting the file first puts the test on the path where INDEXCONFIG has no file yet.
            File.Delete(IndexConfig);
            using (Session s = new Session())
            {
                // Opening the file goes to Mono's Process.Start (xdg-open where installed).
                s.Run("INDEXCONFIG");
                // With no file present, INDEXCONFIG writes the default contents, which include the
                // conveyor prefix CON.
                Assert.Contains("prefix bravito-conveyor = CON", File.ReadAllText(IndexConfig));

                // When the file already exists, INDEXCONFIG leaves its contents as they are.
                File.WriteAllText(IndexConfig, "prefix bravito-conveyor = C1");
                s.Run("INDEXCONFIG");
                Assert.Equal("prefix bravito-conveyor = C1", File.ReadAllText(IndexConfig));
            }
            File.Delete(IndexConfig);
        }

        [Fact]
        public void Loadindexconfig_stores_the_parsed_file_in_the_settings()
        {
            // The plug-in's Settings class is internal; its stored value is put back so other jobs keep theirs.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(Program).Assembly
                .GetType("Acad_Tool.Properties.Settings").GetProperty("Default").GetValue(null);
            // The current value is kept here so the finally block can restore and save it even if
            // an assertion fails.
            object before = settings["index_config"];
            File.WriteAllText(IndexConfig, "// comment\nprefix bravito-conveyor = C1\nmap-name-to-prefix VSU = V\n");
            try
            {
                using (Session s = new Session())
                {
                    // The comment line is dropped. Each remaining line's words and its value are
                    // joined with commas, and lines are joined with ':', so "prefix
                    // bravito-conveyor = C1" becomes "prefix,bravito-conveyor,C1".
                    const string expected = "prefix,bravito-conveyor,C1:map-name-to-prefix,VSU,V";
                    Assert.Contains(expected, s.Run("LOADINDEXCONFIG"));
                    Assert.Equal(expected, settings["index_config"]);
                }
            }
            finally
            {
                settings["index_config"] = before;
                settings.Save();
                File.Delete(IndexConfig);
            }
        }

        [Fact]
        public void Lf_selects_the_blocks_on_matching_layers()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(0, 0, 0));
                ObjectId b = Insert(s.Database, "EL", new Point3d(500, 0, 0));
                ObjectId other = Insert(s.Database, "EL", new Point3d(1000, 0, 0));
                // Only a and b go on CONV_ layers, and other stays where Insert put it.
                Edit<Entity>(a, e => e.Layer = Layer_Functions.Layer_Handler.GetLayer(s.Database, "CONV_A"));
                Edit<Entity>(b, e => e.Layer = Layer_Functions.Layer_Handler.GetLayer(s.Database, "CONV_B"));
                // The lower-case pattern matches the upper-case layer names, so the match ignores
                // case. The result lists a then b.
                string output = s.Run("LF", "^conv_");
                Assert.Contains("2 block(s) found.", output);
                Assert.Equal(new[] { a, b }, Selected(s));
            }
        }

        [Fact]
        public void Fb_reports_a_pattern_that_is_not_a_regular_expression()
        {
            using (Session s = new Session())
            {
                Insert(s.Database, "EL", new Point3d(0, 0, 0));
                // The first pattern has an unclosed bracket. FB reports it as "Invalid pattern"
                // rather than failing with an unhandled error, and the second FB with a valid
                // pattern still runs and finds the one EL reference.
                string output = s.Run("FB", "EL[", "FB", "^el$");
                Assert.Contains("Invalid pattern", output);
                Assert.DoesNotContain("; error:", output);
                Assert.Contains("1 block(s) found.", output);
            }
        }

        [Fact]
        public void Layf_freezes_the_matching_layers()
        {
            using (Session s = new Session())
            {
                ObjectId a = Layer(s.Database, "CONV_A");
                ObjectId other = Layer(s.Database, "OTHER");
                s.Run("LAYF", "^conv_");
                Assert.True(Get<LayerTableRecord>(a).IsFrozen);
                Assert.False(Get<LayerTableRecord>(other).IsFrozen);
            }
        }

        [Fact]
        public void A_script_with_an_unknown_verb_runs_no_clause()
        {
            using (Session s = new Session())
            {
                ObjectId a = Layer(s.Database, "CONV_A");
                Edit<LayerTableRecord>(a, l => l.IsFrozen = true);
                // The second line's verb is unknown, so ExecuteScript returns false and reports
                // that line by number.
                bool ran = Scripting_Framework.ScriptingFramework.ExecuteScript(Layer_Script.CompilerSettings.SetupCompiler(),
                    new Layer_Script.LayerScriptProcessor(), "show layer conv_a\nfreeze layer other");
                Assert.False(ran);
                Assert.Contains("Line 2: unknown clause FREEZE LAYER", s.Output);
                // CONV_A was frozen beforehand, and it staying frozen is the check that the valid
                // first clause did not run either.
                Assert.True(Get<LayerTableRecord>(a).IsFrozen);
            }
        }
    }
}
