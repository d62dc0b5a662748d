/*
 * These tests run the Crisbag element, block utility, support and bill-of-materials commands, each
 * in a fresh Session fed with scripted prompt answers. Fixture blocks get polyline centre lines,
 * mostly on TELROLOR_BLK_DET_C-LINE, through Pline and Block, and placements are checked by traced
 * geometry. Added finds the single block reference that a command created by excluding the ids
 * that existed before it ran. Positions are compared within a distance of 1e-6 and rotations to
 * six decimal places. Some tests write a CSV file or a drawing under the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Xunit;
using static Acad_Tool.Tests.Drawing;

namespace Acad_Tool.Tests
{
    // Jobs of src/Acad_Tool/Program.cs and src/Acad_Tool/Program.Crisbag.cs.
    public class CrisbagSupportBomTests
    {
        /// <summary>
        /// This is the centre-line layer given to the CB element fixtures.
        /// </summary>
        private const string CLine = "TELROLOR_BLK_DET_C-LINE";

        private static Polyline Pline(string layer, params double[] xy)
        {
            Polyline pl = new Polyline();
            // The values are read as x,y pairs, and pair i/2 becomes vertex i/2.
            for (int i = 0; i < xy.Length; i += 2)
            {
                pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            }
            pl.Layer = layer;
            return pl;
        }

        // The block `name` (see Drawing.DefineBlock) with the entities added to its definition.
        private static void Block(Database db, string name, params Entity[] ents)
        {
            ObjectId def = DefineBlock(db, name);
            foreach (Entity ent in ents)
            {
                AddTo(def, ent);
            }
        }

        private static void OnLayer(ObjectId id, string layer)
        {
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Layer = layer;
                tr.Commit();
            }
        }

        private static BlockReference Added(Database db, params ObjectId[] before)
        {
            // Single throws unless exactly one block reference is new, so this also checks that
            // the command added one element and no more.
            return ModelSpace<BlockReference>(db).Single(b => !before.Contains(b.ObjectId));
        }

        private static void AssertPoint(Point3d expected, Point3d actual)
        {
            Assert.True(expected.DistanceTo(actual) < 1e-6, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void Cbc_inserts_the_next_element_at_the_end_of_the_centre_line()
        {
            using (Session s = new Session())
            {
                // The bend's centre line runs (0,0) → (1000,0) → (1000,1000). Inserted at
                // (100,200), it ends at (1100,1200), heading +Y.
                Block(s.Database, "CB_BEND", Pline(CLine, 0, 0, 1000, 0, 1000, 1000));
                ObjectId a = Insert(s.Database, "CB_BEND", new Point3d(100, 200, 0));
                OnLayer(a, "CB");
                s.Run("CBC", H(a));
                BlockReference next = Added(s.Database, a);
                Assert.Equal(("CB_BEND", "CB"), (next.Name, next.Layer));
                // The next element sits at the end point and turns to the last segment's
                // direction, +Y, which is π/2.
                AssertPoint(new Point3d(1100, 1200, 0), next.Position);
                Assert.Equal(Math.PI / 2, next.Rotation, 6);

                // The clockwise bend ends at (1000,-1000), heading -Y. The rotation is asserted as
                // 3π/2 rather than -π/2.
                Block(s.Database, "CB_BEND_CW", Pline(CLine, 0, 0, 1000, 0, 1000, -1000));
                ObjectId cw = Insert(s.Database, "CB_BEND_CW", new Point3d(0, 0, 0));
                s.Run("CBC", H(cw));
                BlockReference nextCw = Added(s.Database, a, next.ObjectId, cw);
                AssertPoint(new Point3d(1000, -1000, 0), nextCw.Position);
                Assert.Equal(3 * Math.PI / 2, nextCw.Rotation, 6);

                // Here the polyline on C-LINE is 800 long and a longer one lies on another layer.
                // CBC then reports that it failed.
                Block(s.Database, "CB_SHORT", Pline(CLine, 0, 0, 800, 0), Pline("OTHER", 0, 0, 2000, 0));
                ObjectId b = Insert(s.Database, "CB_SHORT", new Point3d(0, 0, 0));
                Assert.Contains("Fail to Retrieve Next Block Position", s.Run("CBC", H(b)));
                // The five entities are a, next, cw, nextCw and b, so the failing run added
                // nothing.
                Assert.Equal(5, ModelSpace(s.Database).Count);
            }
        }

        [Fact]
        public void Cbp_inserts_the_previous_element_before_the_start()
        {
            using (Session s = new Session())
            {
                Block(s.Database, "CB_STRAIGHT", Pline(CLine, 0, 0, 1000, 0));
                // Rotated π/2 at (500,500), the straight's centre line runs up to (500,1500).
                ObjectId a = Insert(s.Database, "CB_STRAIGHT", new Point3d(500, 500, 0), Math.PI / 2);
                OnLayer(a, "CB");
                s.Run("CBP", H(a));
                BlockReference previous = Added(s.Database, a);
                Assert.Equal(("CB_STRAIGHT", "CB"), (previous.Name, previous.Layer));
                // The previous element is placed 1000 back along +Y at (500,-500) with the same
                // rotation, so its end meets a's start.
                AssertPoint(new Point3d(500, -500, 0), previous.Position);
                Assert.Equal(Math.PI / 2, previous.Rotation, 6);

                Block(s.Database, "CB_BEND", Pline(CLine, 0, 0, 1000, 0, 1000, 1000));
                ObjectId bend = Insert(s.Database, "CB_BEND", new Point3d(3000, 8000, 0));
                s.Run("CBP", H(bend));
                BlockReference beforeBend = Added(s.Database, a, previous.ObjectId, bend);
                // A bend rotated 3π/2 at (2000,9000) runs (2000,9000) → (2000,8000) → (3000,8000).
                // It ends on this bend's start heading +X, the same direction in which this bend
                // starts.
                AssertPoint(new Point3d(2000, 9000, 0), beforeBend.Position);
                Assert.Equal(3 * Math.PI / 2, beforeBend.Rotation, 6);
            }
        }

        [Fact]
        public void Cbb_prints_the_banner()
        {
            using (Session s = new Session())
            {
                string output = s.Run("CBB");
                Assert.Contains("Crisbag Tool", output);
                Assert.Contains("CPLEN : sum the center line length", output);
            }
        }

        [Fact]
        public void Cbs_selects_the_elements_of_the_same_kind()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "CB_A", new Point3d(0, 0, 0));
                ObjectId b = Insert(s.Database, "CB_A", new Point3d(500, 0, 0));
                Insert(s.Database, "CB_B", new Point3d(1000, 0, 0));
                Assert.Contains("2 CB_A element(s) selected.", s.Run("CBS", H(b)));
                // The selection holds only the CB_A references, in drawing order, and is left as
                // the implied selection.
                Assert.Equal(new[] { a, b }, s.Document.Editor.SelectImplied().Value.GetObjectIds());
            }
        }

        [Fact]
        public void Cplen_sums_the_centre_lines()
        {
            using (Session s = new Session())
            {
                Block(s.Database, "CB_BEND", Pline(CLine, 0, 0, 1000, 0, 1000, 1000));
                Block(s.Database, "CB_STRAIGHT", Pline(CLine, 0, 0, 1000, 0));
                ObjectId a = Insert(s.Database, "CB_BEND", new Point3d(0, 0, 0));
                ObjectId b = Insert(s.Database, "CB_BEND", new Point3d(5000, 0, 0), 1);
                ObjectId c = Insert(s.Database, "CB_STRAIGHT", new Point3d(0, 5000, 0));
                ObjectId plain = Insert(s.Database, "PLAIN", new Point3d(0, 9000, 0));
                // Each bend's centre line is 1000 + 1000 = 2000 and the straight's is 1000; PLAIN
                // adds nothing. 2000 + 2000 + 1000 = 5000, and the rotation of b does not change
                // its length.
                Assert.Contains("center line sum : 5000.", s.Run("CPLEN", Hs(a, b, c, plain)));
            }
        }

        [Fact]
        public void Cploadsetting_accepts_an_existing_folder_only()
        {
            // CreateDirectory does not fail on an existing folder, so this test and the next can
            // share it.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "acad_tool_cpload")).FullName;
            using (Session s = new Session())
            {
                Assert.Contains("CPLOAD folder : " + folder, s.Run("CPLOADSETTING", folder));
                Assert.Contains("Folder not found", s.Run("CPLOADSETTING", folder + "_missing"));
            }
        }

        [Fact]
        public void Cpload_inserts_a_drawing_of_the_folder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "acad_tool_cpload")).FullName;
            // A separate drawing holding one circle is built in memory and saved into the folder
            // as PART.dwg.
            using (Database part = new Database(true, true))
            {
                Add(part, new Circle(new Point3d(0, 0, 0), Vector3d.ZAxis, 50));
                part.SaveAs(Path.Combine(folder, "PART.dwg"), DwgVersion.Current);
            }
            using (Session s = new Session())
            {
                // One Run chains the commands: it sets the folder, then CPLOAD takes the drawing
                // name and the insertion point.
                s.Run("CPLOADSETTING", folder, "CPLOAD", "PART", "100,200");
                BlockReference br = ModelSpace<BlockReference>(s.Database).Single();
                Assert.Equal("PART", br.Name);
                AssertPoint(new Point3d(100, 200, 0), br.Position);
                BlockTableRecord def = Get<BlockTableRecord>(br.BlockTableRecord);
                // The new definition holds exactly the one circle from PART.dwg.
                Assert.IsType<Circle>(Get<DBObject>(def.Cast<ObjectId>().Single()));

                Assert.Contains("Drawing not found", s.Run("CPLOAD", "MISSING"));
            }
        }

        [Fact]
        public void Cpextract_writes_one_row_per_block()
        {
            string path = Path.Combine(Path.GetTempPath(), "acad_tool_extract.csv");
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "PUMP", new Point3d(0, 0, 0), 0, "TAG=P1", "NOTE=a,b");
                ObjectId b = Insert(s.Database, "VALVE", new Point3d(500, 0, 0));
                OnLayer(b, "V");
                Assert.Contains("2 block(s) extracted", s.Run("CPEXTRACT", path));
                // Each row holds the handle, the block name, the layer and then TAG=value items. A
                // value containing a comma is quoted, and a block without attributes ends after
                // its layer.
                Assert.Equal(new[] { H(a) + ",PUMP,0,TAG=P1,\"NOTE=a,b\"", H(b) + ",VALVE,V" }, File.ReadAllLines(path));
            }
        }

        [Fact]
        public void Cpgenerate_places_the_bill_of_materials()
        {
            using (Session s = new Session())
            {
                Insert(s.Database, "VALVE", new Point3d(0, 0, 0));
                Insert(s.Database, "PUMP", new Point3d(500, 0, 0));
                Insert(s.Database, "VALVE", new Point3d(1000, 0, 0));
                // The MText is placed at the given point. \P breaks paragraphs, and PUMP is listed
                // before VALVE even though a VALVE was inserted first.
                s.Run("CPGENERATE", "10,20");
                MText text = ModelSpace<MText>(s.Database).Single();
                Assert.Equal("BILL OF MATERIALS\\PPUMP : 1\\PVALVE : 2", text.Contents);
                AssertPoint(new Point3d(10, 20, 0), text.Location);
            }
        }

        [Fact]
        public void Blockflipsetting_keeps_the_axis_when_the_keyword_is_unknown()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(100, 50, 0));
                Assert.Contains("BLOCKFLIP axis : Y", s.Run("BLOCKFLIPSETTING", "Y"));
                // W is not a valid axis keyword, so the Y axis stored by the line above stays in
                // use.
                s.Run("BLOCKFLIPSETTING", "W", "BLOCKFLIP", H(a));
                CoordinateSystem3d cs = Get<BlockReference>(a).BlockTransform.CoordinateSystem3d;
                // A half turn about Y of an unrotated block takes X to -X and Z to -Z.
                Assert.True(cs.Xaxis.IsEqualTo(-Vector3d.XAxis) && cs.Zaxis.IsEqualTo(-Vector3d.ZAxis));
            }
        }

        [Fact]
        public void Blockflip_rotates_half_a_turn_about_the_local_axis()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(100, 50, 0), Math.PI / 2);
                // Rotated π/2, the block's local X axis is world Y.
                string output = s.Run("BLOCKFLIPSETTING", "X", "BLOCKFLIP", H(a));
                Assert.Contains("1 block(s) flipped about X.", output);
                BlockReference br = Get<BlockReference>(a);
                CoordinateSystem3d cs = br.BlockTransform.CoordinateSystem3d;
                AssertPoint(new Point3d(100, 50, 0), br.Position);
                // A half turn about local X keeps X on world Y, takes local Y (world -X) to world
                // X and flips Z. The position and unit scale stay unchanged.
                Assert.True(cs.Xaxis.IsEqualTo(Vector3d.YAxis) && cs.Yaxis.IsEqualTo(Vector3d.XAxis) && cs.Zaxis.IsEqualTo(-Vector3d.ZAxis));
                Assert.Equal(new Scale3d(1, 1, 1), br.ScaleFactors);
            }
        }

        [Fact]
        public void Blockswapsetting_stores_the_pair()
        {
            using (Session s = new Session())
            {
                // The block names are trimmed before they are stored and reported.
                Assert.Contains("BLOCKSWAP : SW_A <-> SW_B", s.Run("BLOCKSWAPSETTING", " SW_A ", "SW_B"));
            }
        }

        [Fact]
        public void Blockswap_replaces_either_name_by_the_other()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "SW_A", new Point3d(100, 0, 0), 0.5, "TAG=7");
                OnLayer(a, "L1");
                ObjectId b = Insert(s.Database, "SW_B", new Point3d(0, 500, 0), 0, "TAG=8");
                ObjectId other = Insert(s.Database, "OTHER", new Point3d(0, 900, 0));
                // Both originals are replaced by new references of the paired name. Each new
                // reference keeps the old one's position, layer, rotation and attribute values,
                // while OTHER is left alone.
                string output = s.Run("BLOCKSWAPSETTING", "SW_A", "SW_B", "BLOCKSWAP", Hs(a, b, other));
                Assert.Contains("2 block(s) swapped.", output);
                Assert.True(a.IsErased && b.IsErased && !other.IsErased);
                BlockReference newB = ModelSpace<BlockReference>(s.Database).Single(r => r.Name == "SW_B");
                BlockReference newA = ModelSpace<BlockReference>(s.Database).Single(r => r.Name == "SW_A");
                Assert.Equal(("L1", 0.5, "7"), (newB.Layer, Math.Round(newB.Rotation, 6), Att(newB.ObjectId, "TAG")));
                AssertPoint(new Point3d(100, 0, 0), newB.Position);
                Assert.Equal("8", Att(newA.ObjectId, "TAG"));
                AssertPoint(new Point3d(0, 500, 0), newA.Position);
            }
        }

        [Fact]
        public void Cphelp_page_lists_every_command_and_the_runner_reports_it_cannot_open_it()
        {
            // The help page is read from the bundle folder beside the host assembly.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "TELVOTRO_Acad_Tool.bundle");
            string page = File.ReadAllText(Path.Combine(bundle, "Help", "acad_tool.html"));
            // Every public method of Program that carries a command attribute must be listed as an
            // <li> item on the page.
            foreach (string name in typeof(Acad_Tool.Program).GetMethods()
                .SelectMany(m => m.GetCustomAttributes(typeof(CommandMethodAttribute), false).Cast<CommandMethodAttribute>())
                .Select(c => c.GlobalName))
            {
                Assert.Contains("<li>" + name + "</li>", page);
            }
            using (Session s = new Session())
            {
                Assert.Contains("You do not have access to Help document", s.Run("CPHELP"));
            }
        }

        [Fact]
        public void Cplabel_puts_a_multileader_beside_each_designated_block()
        {
            using (Session s = new Session())
            {
                // b's REF_DESC is empty, so its label comes from REFERENCE_DESIGNATION. c has
                // neither attribute and gets no leader.
                ObjectId a = Insert(s.Database, "EL", new Point3d(0, 0, 0), 0, "REF_DESC=RD1");
                ObjectId b = Insert(s.Database, "EL2", new Point3d(500, 0, 0), 0, "REF_DESC=", "REFERENCE_DESIGNATION=RD2");
                ObjectId c = Insert(s.Database, "EL3", new Point3d(900, 0, 0));
                s.Run("CPLABEL", Hs(a, b, c));
                MLeader[] leaders = ModelSpace<MLeader>(s.Database).ToArray();
                Assert.Equal(new[] { "RD1", "RD2" }, leaders.Select(l => l.MText.Contents));
                Extents3d box = Get<BlockReference>(b).Bounds.Value;
                Point3d mid = new Point3d((box.MinPoint.X + box.MaxPoint.X) / 2, (box.MinPoint.Y + box.MaxPoint.Y) / 2, 0);
                // The leader text sits 2000,2000 from the midpoint of the block's bounds, and the
                // leader starts at that midpoint.
                AssertPoint(mid + new Vector3d(2000, 2000, 0), leaders[1].MText.Location);
                AssertPoint(mid, leaders[1].GeometricExtents.MinPoint);
            }
        }

        [Fact]
        public void Cpview_adds_a_paper_space_viewport_along_the_block_x_axis()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(300, 0, 0), Math.PI / 6);
                s.Run("CPVIEW", H(a));
                using (Transaction tr = s.Database.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(s.Database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ps = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.PaperSpace], OpenMode.ForRead);
                    Viewport vp = ps.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Viewport>().Single();
                    // With rotation π/6 the viewport looks along the block's X axis, (cos π/6, sin
                    // π/6, 0).
                    Assert.True(vp.ViewDirection.IsEqualTo(new Vector3d(Math.Cos(Math.PI / 6), Math.Sin(Math.PI / 6), 0)));
                    Assert.True(vp.On);
                }
            }
        }

        [Fact]
        public void Cprp_rebuilds_the_support_for_the_floor_level()
        {
            using (Session s = new Session())
            {
                // The conveyor has a 3000 long centre line and a nested drive-station block. The
                // conveyor is inserted at z 1000 and the support at z 835.
                Block(s.Database, "CONV", Pline("TELROLOR_BLK_DET_Center lines", 0, 0, 3000, 0),
                    new BlockReference(Point3d.Origin, DefineBlock(s.Database, "BB_DriveStation_T5_W600_L500_A")));
                ObjectId conveyor = Insert(s.Database, "CONV", new Point3d(0, 0, 1000));
                ObjectId support = Insert(s.Database, "SUP_STD_W600_R0_H835", new Point3d(500, 0, 835));
                Assert.Contains("Invalid position for support", s.Run("CPRP", H(support), "2000")); // a hanger at most 500 long
                Assert.False(support.IsErased);

                // The support is moved to a layer that is then locked. CPRP reports
                // eOnLockedLayer, and the block list shows that nothing was added or erased.
                OnLayer(support, Layer_Functions.Layer_Handler.GetLayer(s.Database, "LOCKED"));
                LayerTableRecord locked = Get<LayerTableRecord>(Get<BlockReference>(support).LayerId);
                locked.IsLocked = true;
                Assert.Contains("eOnLockedLayer", s.Run("CPRP", H(support), "100"));
                Assert.Equal(new[] { conveyor, support }, ModelSpace<BlockReference>(s.Database).Select(b => b.ObjectId));

                locked.IsLocked = false;
                // With the answer 100 the support is replaced. The H835 in the name becomes H735
                // and the insertion point is kept.
                s.Run("CPRP", H(support), "100");
                Assert.True(support.IsErased);
                BlockReference rebuilt = Added(s.Database, conveyor);
                Assert.Equal("SUP_STD_W600_R0_H735", rebuilt.Name);
                AssertPoint(new Point3d(500, 0, 835), rebuilt.Position);
            }
        }

        [Fact]
        public void Ax_moves_along_x_onto_the_reference_axis_and_reports_parallel_lines()
        {
            using (Session s = new Session())
            {
                ObjectId reference = Insert(s.Database, "REF", new Point3d(0, 0, 0), Math.PI / 4);
                ObjectId m1 = Insert(s.Database, "EL", new Point3d(500, 100, 0));
                ObjectId m2 = Insert(s.Database, "EL", new Point3d(600, 300, 0));
                // The reference is rotated π/4, so its axis is the line y = x. From base point
                // (500,100), moving along X meets it at (100,100), a shift of -400 that is applied
                // to both blocks, so (600,300) becomes (200,300).
                s.Run("AX", Hs(m1, m2), "500,100", H(reference));
                AssertPoint(new Point3d(100, 100, 0), Get<BlockReference>(m1).Position);
                AssertPoint(new Point3d(200, 300, 0), Get<BlockReference>(m2).Position);

                ObjectId flat = Insert(s.Database, "REF", new Point3d(0, 0, 0));
                // A reference at rotation 0 has its axis parallel to the X move, so AX reports the
                // error and leaves m1 where it was.
                Assert.Contains("Unable to Resolve Move Distance : Lines are Parallel", s.Run("AX", H(m1), "100,100", H(flat)));
                AssertPoint(new Point3d(100, 100, 0), Get<BlockReference>(m1).Position);

                // The UCS is first rotated 90° about Z. After AX is cancelled, the user's UCS is
                // still in place.
                s.Run("UCS 0,0,0 0,1,0 -1,0,0", "AX", "*cancel*");
                Assert.True(Matrix3d.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin).IsEqualTo(s.Document.Editor.CurrentUserCoordinateSystem));
            }
        }

        [Fact]
        public void Ay_moves_along_y_onto_the_reference_axis()
        {
            using (Session s = new Session())
            {
                ObjectId reference = Insert(s.Database, "REF", new Point3d(0, 0, 0), Math.PI / 4);
                ObjectId m = Insert(s.Database, "EL", new Point3d(500, 100, 0));
                // Moving along Y from (500,100) meets y = x at (500,500), a shift of +400.
                s.Run("AY", H(m), "500,100", H(reference));
                AssertPoint(new Point3d(500, 500, 0), Get<BlockReference>(m).Position);

                s.Run("UCS 0,0,0 0,1,0 -1,0,0", "AY", H(m), "*cancel*");
                Assert.True(Matrix3d.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin).IsEqualTo(s.Document.Editor.CurrentUserCoordinateSystem));
            }
        }

        [Fact]
        public void Cpoverlapmove_moves_a_block_onto_the_other_transform()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(100, 0, 0));
                ObjectId b = Insert(s.Database, "EL2", new Point3d(500, 500, 0), Math.PI / 3);
                s.Run("CPOVERLAPMOVE", H(a), H(b));
                // a takes b's whole block transform, so both position and rotation match.
                Assert.True(Get<BlockReference>(a).BlockTransform.IsEqualTo(Get<BlockReference>(b).BlockTransform));
            }
        }

        [Fact]
        public void Cpoverlapmove_stops_quietly_when_the_second_pick_is_cancelled()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(100, 0, 0));
                // Cancelling the second pick ends the command without an error message and leaves
                // a unmoved.
                Assert.DoesNotContain("error", s.Run("CPOVERLAPMOVE", H(a), "*cancel*"));
                AssertPoint(new Point3d(100, 0, 0), Get<BlockReference>(a).Position);
            }
        }

        [Fact]
        public void Cprefcopy_copies_the_block_onto_each_target()
        {
            using (Session s = new Session())
            {
                ObjectId part = Insert(s.Database, "PART", new Point3d(100, 0, 0), 0, "TAG=X");
                ObjectId baseRef = Insert(s.Database, "BASE", new Point3d(0, 0, 0));
                ObjectId t1 = Insert(s.Database, "BASE", new Point3d(1000, 1000, 0), Math.PI / 2);
                ObjectId t2 = Insert(s.Database, "BASE", new Point3d(-500, 0, 0));
                // The part's offset from the base is (100,0). On t1, at (1000,1000) rotated π/2,
                // that offset becomes (0,100), giving (1000,1100). On t2 it gives (-400,0).
                s.Run("CPREFCOPY", H(part), H(baseRef), Hs(t1, t2));
                BlockReference[] copies = ModelSpace<BlockReference>(s.Database).Where(r => r.Name == "PART" && r.ObjectId != part).ToArray();
                Assert.Equal(2, copies.Length);
                AssertPoint(new Point3d(1000, 1100, 0), copies[0].Position);
                Assert.Equal(Math.PI / 2, copies[0].Rotation, 6);
                AssertPoint(new Point3d(-400, 0, 0), copies[1].Position);
                // The copies carry the part's attribute references, with their positions and the
                // TAG value.
                AssertPoint(new Point3d(1010, 1100, 0), Get<AttributeReference>(copies[0].AttributeCollection[0]).Position);
                Assert.Equal("X", Att(copies[1].ObjectId, "TAG"));
            }
        }
    }
}
