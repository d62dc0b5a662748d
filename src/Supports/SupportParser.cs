/*
 * Finds the conveyor block that stands over a selected support block and keeps that conveyor's
 * transform. `init` must run first. It clears the stored conveyor, checks that the support is a
 * block reference with a matching name, records its world insertion point, then scans model space
 * for the first block that `BB_Parser` accepts and that lies over and along the support.
 * `construct_builder` and `get_singlon_pt` then use the conveyor id and matrix stored by that
 * call.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;

namespace Acad_Tool
{
    // A support placed by SupportBuilder and the bravito conveyor standing over it (CPRP)
    public class SupportParser
    {
        /// <summary>
        /// Accepts names such as SUP_STD_W600_R2_H-150 or SUP_STDL_W600_R2_H150. The part after _R
        /// may not contain an underscore, and any number of L letters may follow STD.
        /// </summary>
        private static readonly Regex supportName = new Regex(@"^SUP_STD[L]*_W\d+_R[^_]*_H-?\d+$");

        private ObjectId conveyor = ObjectId.Null;
        private Point3d supportPosition;

        public Matrix3d mat { get; private set; } = Matrix3d.Identity;

        public bool init(ObjectId support)
        {
            conveyor = ObjectId.Null;
            if (support.ObjectClass.DxfName != "INSERT" || !supportName.IsMatch(Block_Handler.GetBlockName(support, true)))
            {
                return false;
            }

            Matrix3d supportMatrix = Block_Handler.GetTransformationMatrix(support).Value;
            // Transforming the origin by the block's matrix gives its insertion point in world
            // coordinates.
            supportPosition = new Point3d().TransformBy(supportMatrix);

            BB_Parser parser = new BB_Parser();
            foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
            {
                // `conLength` is read from the same parser below, so it holds the length of the
                // block just parsed.
                if (id == support || !parser.parseBB(id))
                {
                    continue;
                }

                Matrix3d conveyorMatrix = Block_Handler.GetTransformationMatrix(id).Value;
                Point3d local = supportPosition.TransformBy(conveyorMatrix.Inverse());
                // Takes the support point in conveyor coordinates. It must be within 1 unit of the
                // conveyor's axis, along its length with 1 unit of slack at each end, and not
                // above it. With conLength 3000, a local point of (1500, 0.4, -800) passes.
                bool under = System.Math.Abs(local.Y) < 1 && local.X > -1 && local.X < parser.conLength + 1 && local.Z <= 0;
                // A dot product above 0.999 allows about 2.6 degrees between the X axes and
                // rejects conveyors that run the opposite way.
                bool aligned = supportMatrix.CoordinateSystem3d.Xaxis.GetNormal().DotProduct(conveyorMatrix.CoordinateSystem3d.Xaxis.GetNormal()) > 0.999;
                if (under && aligned)
                {
                    // The first conveyor found in model-space order wins.
                    conveyor = id;
                    mat = conveyorMatrix;
                    return true;
                }
            }

            return false;
        }

        public SupportBuilder construct_builder(Database db)
        {
            SupportBuilder builder = new SupportBuilder();
            builder.initialize_conveyor(conveyor);
            builder.db = db;
            return builder;
        }

        // the support point in conveyor coordinates and its height above the floor level
        public Dictionary<Point3d, int> get_singlon_pt(int floorLevel)
        {
            return new Dictionary<Point3d, int>
            {
                { supportPosition.TransformBy(mat.Inverse()), (int)(supportPosition.Z - floorLevel) }
            };
        }
    }
}
