/*
 * Runs the stair, unpack, block-search, rotation, move, reference-designation, UCS-alignment and
 * inclination commands in a Session and checks the resulting geometry or text. Most tests insert
 * blocks with the Drawing helpers, answer the command's prompts in order through Run, and compare
 * positions, rotations or the block transform's axes. AssertFrame does the axis comparison.
 * Expected frames are worked out from each block's starting rotation, so turning about the wrong
 * axis or base point changes the asserted vectors.
 */
using System;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static Acad_Tool.Tests.Drawing;

namespace Acad_Tool.Tests
{
    // Jobs of src/Acad_Tool/Program.BlockRotation.cs and FB of src/Acad_Tool/Program.CpCommands.cs.
    public class StairRotateTests
    {
        [Fact]
        public void Sta_creates_the_stair_block_once_and_inserts_it()
        {
            using (Session s = new Session())
            {
                // The answers are height, angle in degrees, width and insertion point; the second
                // run repeats the three sizes, so both runs name the same definition.
                s.Run("STA", "1000", "45", "800", "100,200,0");
                s.Run("STA", "1000", "45", "800", "5000,0,0");

                const string name = "Steel-Stair_H1000_Angle45_W800";
                // Both references must carry this name, built from height, angle and width, and
                // sit at the two picked points in insertion order.
                BlockReference[] refs = ModelSpace<BlockReference>(s.Database).Where(b => b.Name == name).ToArray();
                Assert.Equal(new[] { new Point3d(100, 200, 0), new Point3d(5000, 0, 0) }, refs.Select(b => b.Position));

                // Both references share one definition, so the solids are read from the first.
                BlockTableRecord def = Get<BlockTableRecord>(refs[0].BlockTableRecord);
                Solid3d[] solids = def.Cast<ObjectId>().Select(id => Get<DBObject>(id)).OfType<Solid3d>().ToArray();
                Assert.Equal(6, solids.Length); // two stringers, four treads (five risers of 200)
                // The box starts from the first solid's extents and grows over all six.
                Extents3d box = solids[0].GeometricExtents;
                foreach (Solid3d solid in solids)
                {
                    box.AddExtents(solid.GeometricExtents);
                }
                // At 45 degrees the run equals the height, so X and Z both span 0 to 1000, while
                // the 800 width is centred on the base line, giving Y from -400 to 400.
                Assert.True(box.MinPoint.IsEqualTo(new Point3d(0, -400, 0)), "min " + box.MinPoint);
                Assert.True(box.MaxPoint.IsEqualTo(new Point3d(1000, 400, 1000)), "max " + box.MaxPoint);
            }
        }

        [Fact]
        public void Unpackcb_copies_the_nested_reference_into_model_space_keeping_the_host()
        {
            using (Session s = new Session())
            {
                ObjectId inner = DefineBlock(s.Database, "INNER");
                ObjectId host = DefineBlock(s.Database, "HOST");
                using (Transaction tr = s.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(host, OpenMode.ForWrite);
                    // The nested reference sits 10 units along the host's X axis and is itself
                    // turned 90 degrees.
                    BlockReference nested = new BlockReference(new Point3d(10, 0, 0), inner) { Rotation = Math.PI / 2 };
                    btr.AppendEntity(nested);
                    tr.AddNewlyCreatedDBObject(nested, true);
                    tr.Commit();
                }
                // With the host at (100,0,0) turned 90 degrees, the nested offset (10,0,0) maps to
                // (0,10,0), giving a world position of (100,10,0); the two quarter turns add to
                // 180 degrees, leaving the X axis along -X.
                ObjectId hostRef = Insert(s.Database, "HOST", new Point3d(100, 0, 0), Math.PI / 2);

                s.Run("UNPACKCB", H(hostRef));

                // The host reference must remain after the copy is made.
                Assert.False(hostRef.IsErased);
                BlockReference copy = ModelSpace<BlockReference>(s.Database).Single(b => b.Name == "INNER");
                Assert.True(copy.Position.IsEqualTo(new Point3d(100, 10, 0)));
                Assert.True(copy.BlockTransform.CoordinateSystem3d.Xaxis.IsEqualTo(-Vector3d.XAxis));
                Assert.Empty(ModelSpace<Line>(s.Database)); // nothing exploded
            }
        }

        [Fact]
        public void Fb_selects_the_blocks_whose_name_matches()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "CONV_A", new Point3d(0, 0, 0));
                ObjectId b = Insert(s.Database, "CONV_B", new Point3d(500, 0, 0));
                // PUMP_CONV contains CONV but not at the start of the name, so it falls outside
                // the pattern.
                Insert(s.Database, "PUMP_CONV", new Point3d(1000, 0, 0));

                // The pattern ^conv_ must find CONV_A and CONV_B, so names are matched without
                // regard to case.
                string output = s.Run("FB", "^conv_");

                Assert.Contains("2 block(s) found.", output);
                // The matches become the implied selection in insertion order.
                Assert.Equal(new[] { a, b }, s.Document.Editor.SelectImplied().Value.GetObjectIds());
            }
        }

        [Fact]
        public void Rx_ry_rz_rotate_about_the_wcs_axes_through_the_insertion_point()
        {
            using (Session s = new Session())
            {
                // each block starts turned 90 degrees about Z, so a local axis would give another result
                ObjectId x = Insert(s.Database, "EL", new Point3d(100, 0, 0), Math.PI / 2);
                ObjectId y = Insert(s.Database, "EL", new Point3d(0, 100, 0), Math.PI / 2);
                ObjectId z = Insert(s.Database, "EL", new Point3d(0, 0, 100), Math.PI / 2);

                // Each block is turned 90 degrees about one world axis through its insertion
                // point.
                s.Run("RX", H(x), "90");
                s.Run("RY", H(y), "90");
                s.Run("RZ", H(z), "90");

                // Block x starts with X along +Y and Y along -X; a quarter turn about world X
                // carries +Y to +Z and leaves -X alone.
                AssertFrame(x, new Point3d(100, 0, 0), Vector3d.ZAxis, -Vector3d.XAxis);
                // For block y, a quarter turn about world Y keeps X on +Y and carries -X to +Z.
                AssertFrame(y, new Point3d(0, 100, 0), Vector3d.YAxis, Vector3d.ZAxis);
                // For block z, a further quarter turn about Z carries +Y to -X and -X to -Y.
                AssertFrame(z, new Point3d(0, 0, 100), -Vector3d.XAxis, -Vector3d.YAxis);
            }
        }

        [Fact]
        public void Sm_moves_the_selection_by_the_picked_vector()
        {
            using (Session s = new Session())
            {
                ObjectId block = Insert(s.Database, "EL", new Point3d(100, 0, 0));
                ObjectId line = Add(s.Database, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));

                // The two points give the vector (100,50,5), so the block moves from (100,0,0) to
                // (200,50,5) and the line end from (10,0,0) to (110,50,5).
                s.Run("SM", "10,10,0", "110,60,5", Hs(block, line));

                Assert.Equal(new Point3d(200, 50, 5), Get<BlockReference>(block).Position);
                Assert.Equal(new Point3d(110, 50, 5), Get<Line>(line).EndPoint);

                // A three-point UCS with its X axis along world Y is set so the next run can check
                // that SM leaves the user's UCS unchanged.
                s.Run("UCS 0,0,0 0,1,0 -1,0,0");
                Matrix3d ucs = s.Document.Editor.CurrentUserCoordinateSystem;
                // Cancelling SM after the two points, and again at its first prompt, must print no
                // error, restore the UCS and leave the block where the first move put it.
                Assert.DoesNotContain("error", s.Run("SM", "0,0,0", "10,0,0", "*cancel*", "SM", "*cancel*"));
                Assert.True(ucs.IsEqualTo(s.Document.Editor.CurrentUserCoordinateSystem));
                Assert.Equal(new Point3d(200, 50, 5), Get<BlockReference>(block).Position);
            }
        }

        [Fact]
        public void Sr_rotates_about_z_by_whole_degrees_and_refuses_zero()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(100, 50, 0), Math.PI / 2);

                // Starting at pi/2, a 90-degree turn gives pi, and the turn is about the insertion
                // point, which stays put.
                s.Run("SR", H(a), "90");
                Assert.Equal(Math.PI, Get<BlockReference>(a).Rotation, 9);
                Assert.Equal(new Point3d(100, 50, 0), Get<BlockReference>(a).Position);

                // An angle of zero is refused with "invalid input", and the rotation stays at pi.
                string refused = s.Run("SR", H(a), "0");
                Assert.Contains("invalid input", refused);
                Assert.Equal(Math.PI, Get<BlockReference>(a).Rotation, 9);
            }
        }

        [Fact]
        public void Updaterefdesc_joins_area_function_and_index()
        {
            using (Session s = new Session())
            {
                // This block carries both area attributes, so both designation attributes get
                // A1.03, the function and index joined by a dot.
                ObjectId full = Insert(s.Database, "EL", new Point3d(0, 0, 0), 0,
                    "AREA_FUNCTION=A1", "AREA_FUNCTION_INDEX=03", "REF_DESC=old", "REFERENCE_DESIGNATION=old");
                // Without AREA_FUNCTION_INDEX, the block keeps its old REF_DESC.
                ObjectId noIndex = Insert(s.Database, "EL2", new Point3d(500, 0, 0), 0, "AREA_FUNCTION=A1", "REF_DESC=old");

                s.Run("UPDATEREFDESC");

                Assert.Equal("A1.03", Att(full, "REF_DESC"));
                Assert.Equal("A1.03", Att(full, "REFERENCE_DESIGNATION"));
                Assert.Equal("old", Att(noIndex, "REF_DESC"));
            }
        }

        [Fact]
        public void Ucsalignxy_aligns_the_blocks_with_the_current_ucs_in_place()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(100, 50, 20), 0.3);
                using (Transaction tr = s.Database.TransactionManager.StartTransaction())
                {
                    BlockReference br = (BlockReference)tr.GetObject(a, OpenMode.ForWrite);
                    // The block is first turned 0.3 radians about Z, then tilted 0.5 radians about
                    // world X through its position, so it lies out of the XY plane before
                    // alignment.
                    br.TransformBy(Matrix3d.Rotation(0.5, Vector3d.XAxis, br.Position));
                    tr.Commit();
                }

                // The UCS points give an origin at (1000,0,0), X toward (1000,1,0), that is +Y,
                // and Y toward (999,0,0), that is -X.
                s.Run("UCS 1000,0,0 1000,1,0 999,0,0", "UCSALIGNXY", H(a));

                // The block takes the UCS axes while staying at (100,50,20); the UCS origin does
                // not move it, and both earlier turns are discarded.
                AssertFrame(a, new Point3d(100, 50, 20), Vector3d.YAxis, -Vector3d.XAxis);
            }
        }

        [Fact]
        public void Va_prints_the_name_and_vertical_inclination()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL_TILT", new Point3d(0, 0, 0));
                using (Transaction tr = s.Database.TransactionManager.StartTransaction())
                {
                    BlockReference br = (BlockReference)tr.GetObject(a, OpenMode.ForWrite);
                    // A -10-degree turn about world Y tilts the block's X axis 10 degrees out of
                    // the XY plane.
                    br.TransformBy(Matrix3d.Rotation(-10 * Math.PI / 180, Vector3d.YAxis, Point3d.Origin));
                    tr.Commit();
                }

                string output = s.Run("VA", H(a));

                Assert.Contains("EL_TILT", output);
                // The inclination must be reported as a positive 10.
                Assert.Contains("Inclination : 10", output);
            }
        }

        private static void AssertFrame(ObjectId id, Point3d origin, Vector3d x, Vector3d y)
        {
            // IsEqualTo compares with the default geometric tolerance, so rounding left by the
            // rotations does not fail the check.
            CoordinateSystem3d cs = Get<BlockReference>(id).BlockTransform.CoordinateSystem3d;
            Assert.True(cs.Origin.IsEqualTo(origin), "origin " + cs.Origin);
            Assert.True(cs.Xaxis.IsEqualTo(x), "x axis " + cs.Xaxis);
            Assert.True(cs.Yaxis.IsEqualTo(y), "y axis " + cs.Yaxis);
        }
    }
}
