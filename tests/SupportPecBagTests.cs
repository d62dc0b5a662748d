using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static Acad_Tool.Tests.Drawing;

namespace Acad_Tool.Tests
{
    // Jobs of src/Acad_Tool/Program.CpCommands.cs: supports, volumes, PEC, fence, CPX, bags, covers.
    public class SupportPecBagTests
    {
        private static readonly string[] CpxTags = { "CP_4=", "CP_2=", "CP_4_EH=", "CP_2_EH=", "MODULE_DATA=" };

        // A BB conveyor: a straight centre line of the given length and a T10 W600 drive station in its definition.
        private static ObjectId BBConveyor(Database db, double length, Matrix3d transform)
        {
            ObjectId drive = DefineBlock(db, "BB_DriveStation_T10_W600_L500_A");
            ObjectId def = DefineBlock(db, "BB_CONV", CpxTags.Select(t => t.TrimEnd('=')).ToArray());
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(def, OpenMode.ForWrite);
                Polyline line = new Polyline();
                line.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                line.AddVertexAt(1, new Point2d(length, 0), 0, 0, 0);
                line.Layer = "TELROLOR_BLK_DET_Center lines";
                BlockReference station = new BlockReference(Point3d.Origin, drive);
                foreach (Entity e in new Entity[] { line, station })
                {
                    btr.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
            }
            ObjectId id = Insert(db, "BB_CONV", Point3d.Origin, 0, CpxTags);
            Get<BlockReference>(id).TransformBy(transform);
            return id;
        }

        private static string Name(ObjectId blockRef)
        {
            return Get<BlockTableRecord>(Get<BlockReference>(blockRef).BlockTableRecord).Name;
        }

        private static Entity[] DefinitionEntities(ObjectId blockRef)
        {
            return Get<BlockTableRecord>(Get<BlockReference>(blockRef).BlockTableRecord).Cast<ObjectId>().Select(Get<Entity>).ToArray();
        }

        [Fact]
        public void Cpsp_builds_supports_under_a_straight_conveyor_down_to_the_floor()
        {
            using (Session s = new Session())
            {
                ObjectId conv = BBConveyor(s.Database, 4000, Matrix3d.Displacement(new Vector3d(0, 0, 1000)));
                ObjectId plain = Insert(s.Database, "EL", new Point3d(0, 5000, 1000));
                s.Run("CPSP", Hs(conv, plain), "0");
                BlockReference[] sups = ModelSpace<BlockReference>(s.Database).Where(b => b.ObjectId != conv && b.ObjectId != plain).OrderBy(b => b.Position.X).ToArray();
                Assert.Equal(new[] { "SUP_STD_W600_R0_H835", "SUP_STD_W600_R0_H835", "SUP_STD_W600_R0_H760" }, sups.Select(b => Name(b.ObjectId)));
                Assert.Equal(new[] { new Point3d(350, 0, 835), new Point3d(2000, 0, 835), new Point3d(3650, 0, 760) }, sups.Select(b => b.Position));

                Entity[] parts = DefinitionEntities(sups[0].ObjectId);
                Assert.Contains(parts.OfType<BlockReference>(), b => Name(b.ObjectId) == "SUP_STD_FOOT_PLATE" && b.Position.Z == -835);
                Assert.Contains(parts.OfType<BlockReference>(), b => Name(b.ObjectId) == "SUP_STD_BRACE_W600");
                Assert.Equal(2, parts.OfType<Solid3d>().Count());
            }
        }

        // 6000 between the end supports: two spans of 3000, the middle support once.
        [Fact]
        public void Cpsp_places_each_support_once_when_the_span_is_a_multiple_of_3000()
        {
            using (Session s = new Session())
            {
                ObjectId conv = BBConveyor(s.Database, 6700, Matrix3d.Displacement(new Vector3d(0, 0, 1000)));
                string output = s.Run("CPSP", H(conv), "0");
                BlockReference[] sups = ModelSpace<BlockReference>(s.Database).Where(b => b.ObjectId != conv).OrderBy(b => b.Position.X).ToArray();
                Assert.Equal(new[] { 350.0, 3350.0, 6350.0 }, sups.Select(b => b.Position.X));
            }
        }

        [Fact]
        public void Checkvolume_prints_each_solids_handle_and_volume()
        {
            using (Session s = new Session())
            {
                Solid3d box = new Solid3d();
                box.CreateBox(100, 200, 300);
                ObjectId solid = Add(s.Database, box);
                ObjectId line = Add(s.Database, new Line(Point3d.Origin, new Point3d(10, 0, 0)));
                string output = s.Run("CHECKVOLUME", Hs(solid, line));
                Assert.Contains("Solid : " + H(solid) + " has Volume 6000000", output);
                Assert.DoesNotContain(H(line) + " has", output);
            }
        }

        [Fact]
        public void Cppec_writes_the_pec_count_and_reports_a_block_without_it()
        {
            using (Session s = new Session())
            {
                ObjectId conv = Conveyor(s.Database, "BB_STRAIGHT", "ConveyorModelStraight", 4000, Point3d.Origin, 0, "PECCOUNT=");
                ObjectId plain = Insert(s.Database, "EL", new Point3d(0, 5000, 0));
                ObjectId line = Add(s.Database, new Line(Point3d.Origin, new Point3d(10, 0, 0)));
                string output = s.Run("CPPEC", "500", Hs(line, conv, plain));

                Assert.Equal("500", Att(conv, "PECCOUNT"));
                Assert.Equal("500", Xrecord_Functions.Xrecord_Handler.GetXrecord(conv, "PEC").AsArray()[0].Value);
                Entity[] marks = DefinitionEntities(conv).Where(e => e.Layer == pec.pec_layer).ToArray();
                Assert.Equal(new[] { new Point3d(500, -600, 40), new Point3d(500, 600, 40) }, marks.OfType<Circle>().Select(c => c.Center));
                Assert.Contains("pec added successfully : " + H(conv), output);
                Assert.Contains("insert error, missing attribute : " + H(plain), output);
                Assert.Contains("insert error, missing attribute : " + H(line), output);

                s.Run("CPPEC", "-1000", H(conv));
                Assert.Equal("-1000,500", Att(conv, "PECCOUNT"));
            }
        }

        [Fact]
        public void Cpfen_puts_posts_and_labelled_panels_along_the_polyline()
        {
            using (Session s = new Session())
            {
                Polyline path = new Polyline();
                path.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                path.AddVertexAt(1, new Point2d(5000, 0), 0, 0, 0);
                path.AddVertexAt(2, new Point2d(5000, 3000), 0, 0, 0);
                ObjectId pathId = Add(s.Database, path);
                s.Run("CPFEN", H(pathId), "2000", "2500");

                Solid3d[] solids = ModelSpace<Solid3d>(s.Database).ToArray();
                Assert.Equal(9, solids.Length);
                Assert.All(solids, x => Assert.Equal("TELROLOR_DET_FEN", x.Layer));
                Assert.Equal(5, solids.Count(x => Math.Abs(x.MassProperties.Volume - 60 * 60 * 2000) < 1));
                DBText[] labels = ModelSpace<DBText>(s.Database).ToArray();
                Assert.Equal(new[] { "2440", "2440", "1440", "1440" }, labels.Select(t => t.TextString));
                Assert.All(labels, t => Assert.Equal("BGH_ATT_FEN_TXT", t.Layer));
            }
        }

        [Fact]
        public void Cpx_fills_the_cp_attributes_of_every_block()
        {
            using (Session s = new Session())
            {
                Matrix3d up30 = Matrix3d.Displacement(new Vector3d(0, 0, 1000)) * Matrix3d.Rotation(-Math.PI / 6, Vector3d.YAxis, Point3d.Origin);
                ObjectId conv = BBConveyor(s.Database, 4000, up30);
                ObjectId plain = Insert(s.Database, "EL", new Point3d(0, 5000, 0), 0, CpxTags);
                Get<BlockReference>(plain).TransformBy(Matrix3d.Rotation(Math.PI / 18, Vector3d.YAxis, new Point3d(0, 5000, 0)));
                string output = s.Run("CPX");

                Assert.Equal(new[] { "1.000", "3.000", "1.000", "3.000", "A = +30.0" }, CpxTags.Select(t => Att(conv, t.TrimEnd('='))));
                Assert.Equal(new[] { "", "", "", "", "A = -10.0" }, CpxTags.Select(t => Att(plain, t.TrimEnd('='))));
                Assert.Contains("1 Equipment updated.", output);
            }
        }

        [Fact]
        public void Cpx_reads_a_noseover_whose_bend_ends_the_centre_line()
        {
            using (Session s = new Session())
            {
                ObjectId def = DefineBlock(s.Database, "BB_NOSE", CpxTags.Select(t => t.TrimEnd('=')).ToArray());
                Polyline line = new Polyline { Layer = "TELROLOR_BLK_DET_Center lines" };
                line.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                line.AddVertexAt(1, new Point2d(1000, 0), -0.1, 0, 0);
                line.AddVertexAt(2, new Point2d(1500, -100), 0, 0, 0);
                AddTo(def, line);
                ObjectId conv = Insert(s.Database, "BB_NOSE", Point3d.Origin, 0, CpxTags);
                Assert.Contains("1 Equipment updated.", s.Run("CPX"));
                Assert.Equal("A = -22.8", Att(conv, "MODULE_DATA"));
            }
        }

        [Fact]
        public void Cph_highlights_the_selection()
        {
            using (Session s = new Session())
            {
                ObjectId a = Add(s.Database, new Line(Point3d.Origin, new Point3d(10, 0, 0)));
                ObjectId b = Insert(s.Database, "EL", new Point3d(0, 50, 0));
                ObjectId c = Add(s.Database, new Line(Point3d.Origin, new Point3d(0, 10, 0)));
                s.Run("CPH", Hs(a, b));
                PropertyInfo highlighted = typeof(Entity).GetProperty("IsHighlighted", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.Equal(new object[] { true, true, false }, new[] { a, b, c }.Select(id => highlighted.GetValue(Get<Entity>(id))));
            }
        }

        [Fact]
        public void Dif_prints_the_positions_and_their_difference()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(100, 200, 300));
                ObjectId b = Insert(s.Database, "EL", new Point3d(50.5, 20, 0));
                string output = s.Run("DIF", H(a), H(b));
                Assert.Contains("Position 1 : X:100 , Y:200 , Z:300", output);
                Assert.Contains("Position 2 : X:50.5 , Y:20 , Z:0", output);
                Assert.Contains("Difference : X:49.5 , Y:180 , Z:300", output);
            }
        }

        [Fact]
        public void Cpbag_inserts_the_mapped_bag_box_on_each_crisbag_block()
        {
            string folder = Path.Combine(Path.GetTempPath(), "acad_tool_bags");
            Directory.CreateDirectory(folder);
            using (Database bag = new Database(true, true))
            {
                Add(bag, new Line(Point3d.Origin, new Point3d(1000, 0, 0)));
                bag.SaveAs(Path.Combine(folder, "BAG-BOX_ST_W0960_L1000.dwg"), DwgVersion.Current);
            }
            using (Session s = new Session())
            {
                ObjectId cb = Insert(s.Database, "CB5-3_ST_1000_R", new Point3d(1000, 500, 0), Math.PI / 2);
                Get<BlockReference>(cb).Layer = "CB";
                ObjectId other = Insert(s.Database, "CB_OTHER", new Point3d(0, 0, 0));
                Assert.Contains("Folder not found", s.Run("CPBAGSETTING", folder + "_missing"));
                s.Run("CPBAGSETTING", folder);
                string output = s.Run("CPBAG", Hs(cb, other));

                BlockReference box = ModelSpace<BlockReference>(s.Database).Single(b => Name(b.ObjectId) == "BAG-BOX_ST_W0960_L1000");
                Assert.Equal(new Point3d(1000, 500, 0), box.Position);
                Assert.Equal(Math.PI / 2, box.Rotation, 9);
                Assert.Equal("CB", box.Layer);
                Assert.Single(DefinitionEntities(box.ObjectId).OfType<Line>());
                Assert.Contains("No BAG-BOX for CB_OTHER", output);
                Assert.Contains("1 BAG-BOX volume(s) inserted.", output);
            }
        }

        [Fact]
        public void Cpbc_puts_a_bottom_cover_under_a_head_drive_conveyor()
        {
            using (Session s = new Session())
            {
                ObjectId conv = Conveyor(s.Database, "T1", "ConveyorModelStraight", 3000, new Point3d(0, 0, 1000));
                s.Run("CPBC", H(conv));
                Solid3d cover = ModelSpace<Solid3d>(s.Database).Single();
                Assert.Equal(2787 * 626, cover.MassProperties.Volume, 3);
                Extents3d ext = cover.GeometricExtents;
                Assert.Equal(new Point3d(106.5, -313, 833), ext.MinPoint);
                Assert.Equal(new Point3d(2893.5, 313, 834), ext.MaxPoint);
            }
        }

        [Fact]
        public void Cpbc_puts_the_drive_cover_of_an_incline_noseover_before_the_motor()
        {
            using (Session s = new Session())
            {
                ObjectId conv = Insert(s.Database, "T22", Point3d.Origin);
                SetXrecordText(conv, bravitoInfo.bravito_key, "<ConveyorModel i:type=\"ConveyorModelNoseOver\"><Name>T22</Name><Length>6900</Length><Width>600</Width>"
                    + "<Slope>0</Slope><StartStation>750</StartStation><AdjustSlopeLength>1000</AdjustSlopeLength><AdjustHorizontalLength>3000</AdjustHorizontalLength>"
                    + "<FixedHorizontalLength>1000</FixedHorizontalLength><MotorPlacement>500</MotorPlacement></ConveyorModel>");
                s.Run("CPBC", H(conv));
                // segments along X: 106.5-1750, 1750-4249, the drive cover 4250-5749 (lower), 5750-6893.5
                Extents3d drive = ModelSpace<Solid3d>(s.Database).Single(c => c.GeometricExtents.MinPoint.Z < -300).GeometricExtents;
                Assert.Equal(4250, drive.MinPoint.X, 6);
                Assert.Equal(5749, drive.MaxPoint.X, 6);
            }
        }
    }
}
