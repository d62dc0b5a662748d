/*
 * Tests for polyline extrusion, attribute numbering and indexing, handrails, routes, block
 * replacement, xref colours and reloads, moves and copies, attribute definitions, serialised
 * regions and access volumes. Most tests build a drawing, pass object handles from H or Hs as the
 * answers to selection prompts in Session.Run, and then check geometry, attributes or xrecords.
 * Commands with windows or ones called directly get their answers from a queue handed to
 * Editor.Input. The private helpers at the end build polylines from coordinate triples, indexed
 * conveyors that share one BB_CONV definition, saved one-line drawings and xref definitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static Acad_Tool.Tests.Drawing;

namespace Acad_Tool.Tests
{
    // Jobs of src/Program.cs and Program.MoveAndIndex.cs: indexing, rails, routes, volumes.
    public class IndexRailVolumeTests
    {
        [Fact]
        public void Processpolyline_extrudes_thick_polylines_in_model_space_and_nested_blocks()
        {
            using (Session s = new Session())
            {
                Database db = s.Database;
                // A closed 100 by 50 rectangle with a thickness of 12.5 is extruded to 100 × 50 ×
                // 12.5 = 62500 and then erased. The thin and open polylines stay as they are.
                ObjectId closed = Add(db, Pline("WALL", 12.5, 0, true, 0, 0, 0, 100, 0, 0, 100, 50, 0, 0, 50, 0));
                ObjectId thin = Add(db, Pline("WALL", 0, 0, true, 0, 0, 0, 100, 0, 0, 100, 50, 0));
                ObjectId open = Add(db, Pline("WALL", 30, 0, false, 0, 0, 0, 100, 0, 0, 100, 50, 0));
                ObjectId inner = DefineBlock(db, "INNER");
                // Inside a definition reached only through OUTER's reference, there are two open
                // 10 wide, 20 thick polylines. One is straight and 100 long (100 × 10 × 20 =
                // 20000). The other has bulge 1, a semicircle of radius 50 and length 50π, giving
                // 50π × 10 × 20.
                AddTo(inner, Pline("LIMIT", 20, 10, false, 0, 0, 0, 100, 0, 0));
                AddTo(inner, Pline("LIMIT", 20, 10, false, 0, 0, 1, 100, 0, 0));
                AddTo(DefineBlock(db, "OUTER"), new BlockReference(Point3d.Origin, inner));
                Insert(db, "OUTER", new Point3d(500, 0, 0));

                s.Run("PROCESSPOLYLINE");

                Assert.True(closed.IsErased);
                Assert.False(thin.IsErased);
                Assert.False(open.IsErased);
                Solid3d wall = ModelSpace<Solid3d>(db).Single();
                Assert.Equal("WALL", wall.Layer);
                Assert.Equal(62500, wall.MassProperties.Volume, 0); // the thickness as it is, not rounded
                List<Entity> limits = Contents(inner);
                // In the nested definition, each polyline is replaced by a solid on the same
                // layer.
                Assert.DoesNotContain(limits, e => e is Polyline);
                double[] volumes = limits.OfType<Solid3d>().Select(x => x.MassProperties.Volume).OrderBy(v => v).ToArray();
                Assert.Equal(20000, volumes[0], 0);
                Assert.Equal(1000 * Math.PI * 10, volumes[1], 0);
                Assert.All(limits.OfType<Solid3d>(), x => Assert.Equal("LIMIT", x.Layer));
            }
        }

        [Fact]
        public void Processpolyline_extrudes_arcs_over_a_semicircle_and_two_vertex_rounds()
        {
            using (Session s = new Session())
            {
                Add(s.Database, Pline("LIMIT", 20, 10, false, 0, 0, 2, 100, 0, 0));
                // Two vertices 100 apart, each with bulge 1, close into a full circle of diameter
                // 100. With thickness 20 and no width, this becomes a cylinder of π × 50² × 20.
                Add(s.Database, Pline("ROUND", 20, 0, true, 0, 0, 1, 100, 0, 1));
                s.Run("PROCESSPOLYLINE");
                List<Solid3d> solids = ModelSpace<Solid3d>(s.Database);
                // radius 62.5 (chord 100, bulge 2), sweep 4 atan 2, width 10, height 20
                Assert.Equal(4 * Math.Atan(2) * 62.5 * 10 * 20, solids.Single(x => x.Layer == "LIMIT").MassProperties.Volume, 0);
                Assert.Equal(Math.PI * 50 * 50 * 20, solids.Single(x => x.Layer == "ROUND").MassProperties.Volume, 0);
            }
        }

        [Fact]
        public void Processpolyline_reports_a_failure_and_commits_nothing()
        {
            using (Session s = new Session())
            {
                Add(s.Database, Pline("WALL", 10, 0, true, 0, 0, 0, 100, 0, 0, 100, 50, 0));
                // A closed polyline with one vertex makes the command fail partway through. All
                // the extrusions are done in one transaction that is not committed, so the valid
                // wall before it leaves no solid either.
                Add(s.Database, Pline("WALL", 10, 0, true, 0, 0, 0));
                string output = s.Run("PROCESSPOLYLINE");
                Assert.Contains("Index was out of range", output); // the second vertex it reads
                Assert.Empty(ModelSpace<Solid3d>(s.Database)); // the first wall's solid is not committed
            }
        }

        [Fact]
        public void Plusnsetting_stores_the_tag_and_increment()
        {
            using (Session s = new Session())
            {
                // The tag is entered in lower case and stored in upper case.
                string output = s.Run("PLUSNSETTING", "no", "5");
                Assert.Contains("PLUSN : tag NO, increment 5", output);
            }
        }

        [Fact]
        public void Plusn_adds_the_increment_keeping_the_digit_count()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "TAGGED", new Point3d(0, 0, 0), 0, "NO=A-007");
                ObjectId b = Insert(s.Database, "TAGGED", new Point3d(500, 0, 0), 0, "NO=99");
                // 7 + 5 gives A-012, keeping the three digits and the text before them. 99 + 5
                // gives 104, which grows past two digits.
                s.Run("PLUSNSETTING", "NO", "5", "PLUSN", Hs(a, b));
                Assert.Equal("A-012", Att(a, "NO"));
                Assert.Equal("104", Att(b, "NO"));
            }
        }

        [Fact]
        public void Plusnfind_selects_the_blocks_with_the_value()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "TAGGED", new Point3d(0, 0, 0), 0, "NO=A-012");
                Insert(s.Database, "TAGGED", new Point3d(500, 0, 0), 0, "NO=A-013");
                ObjectId c = Insert(s.Database, "TAGGED", new Point3d(900, 0, 0), 0, "NO=A-012");
                // Only the two references whose NO value is exactly A-012 are selected, and A-013
                // is left out.
                string output = s.Run("PLUSNSETTING", "NO", "1", "PLUSNFIND", "A-012");
                Assert.Contains("2 block(s) found.", output);
                Assert.Equal(new[] { a, c }, s.Document.Editor.SelectImplied().Value.GetObjectIds());
            }
        }

        [Fact]
        public void Rail_builds_posts_and_rails_in_one_block_with_its_xrecord()
        {
            using (Session s = new Session())
            {
                // The path runs 3000 along X and then 1000 along Y, 4000 in all.
                ObjectId path = Add(s.Database, Pline("0", 0, 0, false, 0, 0, 0, 3000, 0, 0, 3000, 1000, 0));
                s.Run("RAIL", H(path), "1100");
                BlockReference rail = ModelSpace<BlockReference>(s.Database).Single();
                Assert.Equal("TELROLOR_DET_HANDRAIL", rail.Layer);
                List<Solid3d> solids = Contents(rail.BlockTableRecord).OfType<Solid3d>().ToList();
                Assert.Equal(7, solids.Count);
                // The volume sum is four 50 by 50 posts of height 1100 plus 4000 of 50 by 50 rail,
                // the path's full length.
                Assert.Equal(4 * 50 * 50 * 1100 + 50 * 50 * 4000, solids.Sum(x => x.MassProperties.Volume), 0);
                // The Handrail xrecord holds the path's handle and then the height, which RAILEDIT
                // uses to rebuild the rail.
                TypedValue[] data = Xrecord_Functions.Xrecord_Handler.GetXrecord(rail.ObjectId, "Handrail").AsArray();
                Assert.Equal(H(path), data[0].Value);
                Assert.Equal(1100.0, data[1].Value);
            }
        }

        [Fact]
        public void Railedit_rebuilds_the_rail_at_the_new_height()
        {
            using (Session s = new Session())
            {
                ObjectId path = Add(s.Database, Pline("0", 0, 0, false, 0, 0, 0, 1000, 0, 0));
                ObjectId other = Insert(s.Database, "PLAIN", new Point3d(0, 0, 0));
                s.Run("RAIL", H(path), "1100");
                ObjectId old = ModelSpace<BlockReference>(s.Database).Single(b => b.ObjectId != other).ObjectId;
                // A block without the Handrail xrecord is refused.
                Assert.Contains("not a handrail", s.Run("RAILEDIT", H(other)));

                // RAILEDIT erases the old reference and builds a new one from the stored path at
                // height 900, so the rail's top is at Z 900.
                s.Run("RAILEDIT", H(old), "900");
                Assert.True(old.IsErased);
                BlockReference rail = ModelSpace<BlockReference>(s.Database).Single(b => b.ObjectId != other);
                Assert.Equal("TELROLOR_DET_HANDRAIL", rail.Layer);
                Assert.Equal(900.0, Xrecord_Functions.Xrecord_Handler.GetXrecord(rail.ObjectId, "Handrail").AsArray()[1].Value);
                Assert.Equal(900, rail.GeometricExtents.MaxPoint.Z, 6);

                using (Transaction tr = s.Database.TransactionManager.StartTransaction())
                {
                    // Erasing the path and then saving and reopening the drawing leaves the
                    // xrecord pointing to a handle that no longer exists in the database.
                    tr.GetObject(path, OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
                string saved = Path.GetTempFileName();
                s.Database.SaveAs(saved, DwgVersion.Current);
                using (Session reopened = new Session(saved))
                {
                    Assert.Contains("path no longer exists", reopened.Run("RAILEDIT", H(rail.ObjectId)));
                }
            }
        }

        [Fact]
        public void Route_draws_a_3d_polyline_through_the_points()
        {
            using (Session s = new Session())
            {
                // One point and then an empty answer gives too few points, so no polyline is
                // drawn.
                Assert.Contains("at least two points", s.Run("ROUTE", "0,0,0", ""));
                // The segments are 1000 along X and then √(400² + 300²) = 500, so the route is
                // 1500 long.
                string output = s.Run("ROUTE", "0,0,0", "1000,0,0", "1000,400,300", "");
                Polyline3d route = ModelSpace<Polyline3d>(s.Database).Single();
                Assert.Equal("TELROLOR_DET_ROUTE", route.Layer);
                Assert.Equal(1500, route.Length, 6);
                Assert.Contains("Route length : 1500", output);
            }
        }

        [Fact]
        public void Rb_replaces_blocks_keeping_transform_layer_and_attributes()
        {
            using (Session s = new Session())
            {
                Database db = s.Database;
                ObjectId org = Insert(db, "OLD", new Point3d(100, 200, 0), Math.PI / 2, "NO=A-001");
                SetLayer(org, "CONV");
                // The pick reference supplies only the new block and an empty NO. Position,
                // rotation, layer and the attribute value must all come from org.
                ObjectId pick = Conveyor(db, "NEW", "ConveyorModelStraight", 1000, new Point3d(0, 5000, 0), 0, "NO=");
                Matrix3d transform = Get<BlockReference>(org).BlockTransform;

                s.Run("RB", H(org), H(pick));

                Assert.True(org.IsErased);
                BlockReference repl = ModelSpace<BlockReference>(db).Single(b => b.ObjectId != pick);
                Assert.Equal("NEW", repl.Name);
                Assert.Equal("CONV", repl.Layer);
                Assert.True(repl.BlockTransform.IsEqualTo(transform));
                Assert.Equal("A-001", Att(repl.ObjectId, "NO"));
                Assert.Equal("NEW", bravitoInfo.getBravitoInfo(repl.ObjectId).Name);
            }
        }

        [Fact]
        public void Rindex_indexes_the_connected_chain_then_continues_by_picking()
        {
            using (Session s = new Session())
            {
                // Bb places conveyors 1000 long, so those at 0, 1000 and 2000 touch end to end and
                // form a chain. The ones at 9000 and 20000 are loose.
                ObjectId start = Bb(s.Database, 0, "CON001");
                ObjectId a = Bb(s.Database, 1000, "CON005");
                ObjectId b = Bb(s.Database, 2000, "CON");
                ObjectId loose = Bb(s.Database, 9000, "CON100");
                ObjectId next = Bb(s.Database, 20000, "CON200");

                // RINDEX from start (CON001) with a step of 10 numbers the chain: a becomes CON011
                // and b CON021. NINDEX then starts from loose at CON100 and gives the next pick
                // CON110. The empty answers end the picking.
                s.Run("RINDEX", H(start), "10", "NINDEX", H(loose), H(next), "", "");

                Assert.Equal("CON011", Att(a, "AREA_FUNCTION_INDEX"));
                // REF_DESC is the AREA_FUNCTION value, a dot, and the new index.
                Assert.Equal("AF.CON011", Att(a, "REF_DESC"));
                Assert.Equal("CON021", Att(b, "AREA_FUNCTION_INDEX"));
                Assert.Equal("CON110", Att(next, "AREA_FUNCTION_INDEX"));
                Assert.Equal("CON100", Att(loose, "AREA_FUNCTION_INDEX"));
                Assert.True(Highlighted(a) && Highlighted(b) && !Highlighted(start));

                // An empty step answer reuses the step of 10, so setting start to CON101 numbers a
                // as CON111.
                Block_Functions.Attribute_Handler.SetAttribute(start, "AREA_FUNCTION_INDEX", "CON101");
                s.Run("RINDEX", H(start), "");
                Assert.Equal("CON111", Att(a, "AREA_FUNCTION_INDEX"));
            }
        }

        [Fact]
        public void Nindex_indexes_pick_by_pick_then_continues_rapidly()
        {
            using (Session s = new Session())
            {
                ObjectId start = Bb(s.Database, 0, "CON001");
                ObjectId far = Bb(s.Database, 5000, "CON050");
                ObjectId a = Bb(s.Database, 6000, "CON060");
                ObjectId b = Bb(s.Database, 7000, "CON070");

                // NINDEX with a step of 2 numbers far as CON003 from CON001, even though far is
                // not connected to start. RINDEX from far then follows the chain at 5000, 6000 and
                // 7000 and gives a CON005 and b CON007.
                s.Run("NINDEX", H(start), "2", H(far), "", "RINDEX", H(far), "");

                Assert.Equal("CON003", Att(far, "AREA_FUNCTION_INDEX"));
                Assert.Equal("CON005", Att(a, "AREA_FUNCTION_INDEX"));
                Assert.Equal("CON007", Att(b, "AREA_FUNCTION_INDEX"));
            }
        }

        [Fact]
        public void Refc_paints_every_layer_of_the_xref()
        {
            using (Session s = new Session())
            {
                Database db = s.Database;
                ObjectId xref = Xref(db, "XR", Path.GetTempFileName());
                ObjectId paren = Xref(db, "X(1)", Path.GetTempFileName());
                // Only layers whose names begin with the exact xref name and '|' belong to it, so
                // NOT_XR|WALL and XR2|WALL do not. X(1) checks that the parentheses in a name are
                // matched literally.
                foreach (string layer in new[] { "XR|WALL", "XR|DOOR", "OTHER", "NOT_XR|WALL", "XR2|WALL", "X(1)|WALL" })
                {
                    Layer_Functions.Layer_Handler.GetLayer(db, layer);
                }

                s.Run("REFC", H(xref), "257", "REFC", H(paren), "3");

                // With 257 as the colour answer, the XR layers end at colour index 1. Layers
                // outside the xref keep the default 7.
                Assert.Equal(1, LayerColor(db, "XR|WALL"));
                Assert.Equal(1, LayerColor(db, "XR|DOOR"));
                Assert.Equal(7, LayerColor(db, "OTHER"));
                Assert.Equal(7, LayerColor(db, "NOT_XR|WALL"));
                Assert.Equal(7, LayerColor(db, "XR2|WALL"));
                Assert.Equal(3, LayerColor(db, "X(1)|WALL"));
            }
        }

        [Fact]
        public void Refr_reloads_the_xrefs_whose_drawings_changed()
        {
            string changed = Path.GetTempFileName();
            string same = Path.GetTempFileName();
            using (Session s = new Session())
            {
                Database db = s.Database;
                // Both drawings first hold a 10 long line, and the first REFR loads them.
                SaveLine(changed, 10);
                SaveLine(same, 10);
                ObjectId changedDef = Get<BlockReference>(Xref(db, "XA", changed)).BlockTableRecord;
                ObjectId sameDef = Get<BlockReference>(Xref(db, "XB", same)).BlockTableRecord;
                s.Run("REFR");
                Assert.Equal(10, ((Line)Contents(changedDef).Single()).Length, 6);

                DateTime time = File.GetLastWriteTimeUtc(same);
                SaveLine(changed, 20);
                // The changed drawing gets a write time one minute later than before. The same
                // drawing, rewritten with a 30 long line, gets its old write time back. REFR
                // reloads only the xref whose file time moved, so XB still shows 10.
                File.SetLastWriteTimeUtc(changed, time.AddMinutes(1));
                SaveLine(same, 30);
                File.SetLastWriteTimeUtc(same, time);
                s.Run("REFR");

                Assert.Equal(20, ((Line)Contents(changedDef).Single()).Length, 6);
                Assert.Equal(10, ((Line)Contents(sameDef).Single()).Length, 6);
            }
        }

        [Fact]
        public void Mpx_moves_along_the_first_objects_x_by_distance_or_two_points()
        {
            using (Session s = new Session())
            {
                ObjectId rotated = Insert(s.Database, "EL", new Point3d(100, 100, 0), Math.PI / 2);
                ObjectId line = Add(s.Database, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));

                // The first selected object is the block turned by π/2, so its X axis is world Y.
                // Both objects move 250 along world Y, even the line whose own direction is X.
                s.Run("MPX", "250", Hs(rotated, line));
                Assert.True(Get<BlockReference>(rotated).Position.IsEqualTo(new Point3d(100, 350, 0)));
                Assert.True(Get<Line>(line).StartPoint.IsEqualTo(new Point3d(0, 250, 0)));

                // Cancelling the distance prompt switches to two points 300 apart, which moves the
                // block from Y 350 to 650.
                s.Run("MPX", "*cancel*", "0,0", "0,300", H(rotated));
                Assert.True(Get<BlockReference>(rotated).Position.IsEqualTo(new Point3d(100, 650, 0)));
            }
        }

        [Fact]
        public void Makebesd_adds_cp4_and_cp2_attribute_definitions()
        {
            using (Session s = new Session())
            {
                ObjectId br = Insert(s.Database, "BESD", new Point3d(1000, 0, 0), Math.PI / 2);
                // The picked point (1000, 500) is (0, 500) from the insertion point in world
                // terms. Turned back by the block's π/2 rotation, it becomes (500, 0) in block
                // coordinates, where CP_2 lands, while CP_4 sits at the block's origin. Each _EH
                // definition is 75 below its pair.
                s.Run("MAKEBESD", H(br), "1000,500");
                Dictionary<string, Point3d> defs = Contents(Get<BlockReference>(br).BlockTableRecord)
                    .OfType<AttributeDefinition>().ToDictionary(d => d.Tag, d => d.Position);
                Assert.Equal(new[] { "CP_2", "CP_2_EH", "CP_4", "CP_4_EH" }, defs.Keys.OrderBy(k => k));
                Assert.True(defs["CP_4"].IsEqualTo(new Point3d(0, 0, 0)));
                Assert.True(defs["CP_4_EH"].IsEqualTo(new Point3d(0, -75, 0)));
                Assert.True(defs["CP_2"].IsEqualTo(new Point3d(500, 0, 0)));
                Assert.True(defs["CP_2_EH"].IsEqualTo(new Point3d(500, -75, 0)));
            }
        }

        [Fact]
        public void Parse_attributes_and_polylines_print_the_xml_and_the_code()
        {
            using (Session s = new Session())
            {
                ObjectId att = Add(s.Database, new AttributeDefinition(new Point3d(10, 0, 0), "", "CP_4", "", ObjectId.Null));
                ObjectId pl = Add(s.Database, Pline("0", 0, 0, true, 0, 0, 0, 100, 0, 0, 100, 50, 0));
                Queue<string> input = new Queue<string>(new[] { H(att), "0,0", H(pl) });
                // These commands are called directly rather than through Run, so their prompts
                // read answers from this queue and get null once it is empty.
                Editor.Input = () => input.Count > 0 ? input.Dequeue() : null;
                new Program().cmdParseAttributes();
                new Program().cmdParsePolyline();
                Assert.Contains("<tag>CP_4</tag>", s.Output);
                Assert.Contains("poly.Closed = true;", s.Output);
            }
        }

        [Fact]
        public void Serializable_region_keeps_the_arcs_of_its_boundary()
        {
            // The second vertex's bulge of 1 makes one edge of the boundary an arc. The test
            // checks that serialising and rebuilding keeps the arc by comparing areas.
            Polyline pl = Pline("0", 0, 0, true, 0, 0, 0, 100, 0, 1, 100, 50, 0, 0, 50, 0);
            Region region = (Region)Region.CreateFromCurves(new DBObjectCollection { pl })[0];
            Assert.Equal(region.Area, new Serializable_Region(region).toRegion().Area, 6);
        }

        [Fact]
        public void Mvolume_reaches_the_window_and_the_creator_builds_the_volume_block()
        {
            using (Session s = new Session())
            {
                ObjectId c = Conveyor(s.Database, "BB_STRAIGHT", "ConveyorModelStraight", 1000, new Point3d(0, 0, 500), 0, "REF_DESC=AF.CON001", "AREA_FUNCTION=AF");
                // The command only has to get as far as opening its window, which shows up as the
                // WPF assembly name in the output. The creator is then called directly to build
                // the volume.
                string output = s.Run("MVOLUME");
                Assert.Contains("PresentationFramework", output);

                Queue<string> input = new Queue<string>(new[] { H(c) });
                Editor.Input = () => input.Count > 0 ? input.Dequeue() : null;
                // The queued handle answers the creator's conveyor prompt.
                new MVolumeCreator().GenerateMVolume(1000, 2100, 0, true, true);

                BlockReference volume = ModelSpace<BlockReference>(s.Database).Single(b => b.ObjectId != c);
                Assert.Equal("Access_Volume_ST_W1000_H2100_1000_ST0_L", volume.Name);
                // The volume block copies the conveyor's REF_DESC.
                Assert.Equal("AF.CON001", Att(volume.ObjectId, "REF_DESC"));
                Assert.True(volume.Position.IsEqualTo(Point3d.Origin));
                Solid3d solid = Contents(volume.BlockTableRecord).OfType<Solid3d>().Single();
                // The solid is 1000 × 1000 × 2100 and spans Z 0 to 2100 at the origin, even though
                // the conveyor sits at Z 500.
                Assert.Equal(1000.0 * 1000 * 2100, solid.MassProperties.Volume, 0);
                Extents3d ext = solid.GeometricExtents;
                Assert.True(ext.MinPoint.IsEqualTo(new Point3d(0, 450, 0)));
                Assert.True(ext.MaxPoint.IsEqualTo(new Point3d(1000, 1450, 2100)));
            }
        }

        [Fact]
        public void Omxy_moves_the_block_and_extras_in_xy_to_the_middle_of_two_points()
        {
            using (Session s = new Session())
            {
                ObjectId block = Insert(s.Database, "EL", new Point3d(100, 100, 50));
                ObjectId extra = Add(s.Database, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
                // The midpoint of the two points in XY is (600, 400), and the block's Z of 50 is
                // kept. The extra line moves by the same (500, 300) as the block.
                s.Run("OMXY", H(block), H(extra), "500,500,900", "700,300,0");
                Assert.True(Get<BlockReference>(block).Position.IsEqualTo(new Point3d(600, 400, 50)));
                Assert.True(Get<Line>(extra).StartPoint.IsEqualTo(new Point3d(500, 300, 0)));
            }
        }

        [Fact]
        public void Ocxy_copies_the_block_and_extras_to_each_picked_point()
        {
            using (Session s = new Session())
            {
                ObjectId block = Insert(s.Database, "EL", new Point3d(100, 100, 50), 0, "NO=7");
                ObjectId extra = Insert(s.Database, "EXTRA", new Point3d(0, 0, 0));
                // Each point is followed by an empty answer, and the last empty answer ends the
                // command. The block and the extra reference are copied to both points, keeping
                // the block's Z of 50.
                s.Run("OCXY", H(block), H(extra), "1100,100", "", "2100,100", "", "");
                Point3d[] positions = ModelSpace<BlockReference>(s.Database).Where(b => b.Name == "EL")
                    .Select(b => b.Position).OrderBy(p => p.X).ToArray();
                Assert.Equal(new[] { 100.0, 1100, 2100 }, positions.Select(p => p.X));
                Assert.All(positions, p => Assert.Equal(50, p.Z));
                Assert.Equal(3, ModelSpace<BlockReference>(s.Database).Count(b => b.Name == "EXTRA"));
                Assert.All(ModelSpace<BlockReference>(s.Database).Where(b => b.Name == "EL"), b => Assert.Equal("7", Att(b.ObjectId, "NO")));
                // Each copy's attribute keeps the value 7 and moves with its block, so the
                // attribute X matches the block X.
                Assert.Equal(new[] { 100.0, 1100, 2100 }, ModelSpace<BlockReference>(s.Database).Where(b => b.Name == "EL")
                    .Select(b => Get<AttributeReference>(b.AttributeCollection[0]).Position.X).OrderBy(x => x));
            }
        }

        [Fact]
        public void Pindex_sets_the_prefix_and_refresh_rebuilds_every_ref_desc()
        {
            using (Session s = new Session())
            {
                ObjectId a = Indexed(s.Database, 0, "CON012");
                ObjectId b = Indexed(s.Database, 500, "7");
                ObjectId c = Indexed(s.Database, 900, "CRV9");

                // PINDEX replaces the letters before the number and keeps the digits as entered:
                // CON012 becomes ABC012 and 7 becomes ABC7. It also rebuilds REF_DESC.
                s.Run("PINDEX", "ABC", Hs(a, b));
                Assert.Equal("ABC012", Att(a, "AREA_FUNCTION_INDEX"));
                Assert.Equal("AF.ABC012", Att(a, "REF_DESC"));
                Assert.Equal("ABC7", Att(b, "AREA_FUNCTION_INDEX"));

                // Refresh pads the number to three digits on every indexed block, even those not
                // selected. It fills both REF_DESC and REFERENCE_DESIGNATION, so 7 becomes
                // AF.ABC007 and CRV9 becomes CRV009.
                s.Run("PINDEX", "Refresh");
                Assert.Equal("AF.ABC012", Att(a, "REF_DESC"));
                Assert.Equal("AF.ABC007", Att(b, "REFERENCE_DESIGNATION"));
                Assert.Equal("CRV009", Att(c, "AREA_FUNCTION_INDEX"));
                Assert.Equal("AF.CRV009", Att(c, "REF_DESC"));
            }
        }

        // A polyline from x, y, bulge triples.
        private static Polyline Pline(string layer, double thickness, double width, bool closed, params double[] xyb)
        {
            Polyline p = new Polyline();
            // Each vertex takes three values. Leftover values past the last full triple are
            // ignored, and the given width is used as both the start and end width of every
            // segment.
            for (int i = 0; i < xyb.Length / 3; i++)
            {
                p.AddVertexAt(i, new Point2d(xyb[3 * i], xyb[3 * i + 1]), xyb[3 * i + 2], width, width);
            }
            p.Closed = closed;
            p.Thickness = thickness;
            p.Layer = layer;
            return p;
        }

        private static List<Entity> Contents(ObjectId blockId)
        {
            // Erased entities are not filtered out here. The tests that use this only check
            // solids, polylines and attribute definitions.
            return Get<BlockTableRecord>(blockId).Cast<ObjectId>().Select(id => Get<Entity>(id)).ToList();
        }

        private static void SetLayer(ObjectId id, string layer)
        {
            Layer_Functions.Layer_Handler.SetLayer(id, Layer_Functions.Layer_Handler.GetLayer(id.Database, layer));
        }

        private static bool Highlighted(ObjectId id)
        {
            // IsHighlighted is read by reflection because it is not public. RINDEX highlights the
            // references it numbers.
            return (bool)typeof(Entity).GetProperty("IsHighlighted", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Get<Entity>(id));
        }

        private static short LayerColor(Database db, string name)
        {
            // Read-only lookup. The transaction is disposed without a commit, which is enough for
            // reading.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                return ((LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead)).Color.ColorIndex;
            }
        }

        // A bravito-parsable conveyor: a 1000 long centre line and the indexing attributes, placed at x.
        private static ObjectId Bb(Database db, double x, string index)
        {
            // Every Bb conveyor shares the BB_CONV definition. The centre line is added only when
            // the definition has no polyline yet, so repeated calls do not stack extra lines.
            ObjectId id = Indexed(db, x, index);
            ObjectId def = Get<BlockReference>(id).BlockTableRecord;
            if (!Contents(def).OfType<Polyline>().Any())
            {
                AddTo(def, Pline("TELROLOR_BLK_DET_Center lines", 0, 0, false, 0, 0, 0, 1000, 0, 0));
            }
            return id;
        }

        private static ObjectId Indexed(Database db, double x, string index)
        {
            // AREA_FUNCTION and the index are set. REF_DESC and REFERENCE_DESIGNATION start empty
            // so the tests can see what the commands write into them.
            return Insert(db, "BB_CONV", new Point3d(x, 0, 0), 0, "AREA_FUNCTION=AF", "AREA_FUNCTION_INDEX=" + index,
                "REF_DESC=", "REFERENCE_DESIGNATION=");
        }

        private static void SaveLine(string path, double length)
        {
            // A fresh drawing that belongs to no document, holding a single line of the given
            // length along X.
            using (Database db = new Database(true, true))
            {
                Add(db, new Line(Point3d.Origin, new Point3d(length, 0, 0)));
                db.SaveAs(path, DwgVersion.Current);
            }
        }

        // A reference of an external reference block on the drawing at path (not loaded yet).
        private static ObjectId Xref(Database db, string name, string path)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // Setting PathName makes the definition an external reference to the drawing at
                // that path.
                BlockTableRecord btr = new BlockTableRecord { Name = name, PathName = path };
                ObjectId id = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                tr.Commit();
                return Add(db, new BlockReference(Point3d.Origin, id));
            }
        }
    }
}
