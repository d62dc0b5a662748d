/*
 * Produces transformation matrices for entities.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Matrix_Functions
{
    public static class Matrix_Handler
    {
        /// <summary>
        /// Falls back to the identity matrix when OldLib returns null.
        /// </summary>
        public static Matrix3d GetTransMatrix(ObjectId id)
        {
            return OldLib.Block_Handler.GetTransformationMatrix(id) ?? Matrix3d.Identity;
        }

        /// <summary>
        /// Maps the world origin and axes onto origin and x, y, z, so an object drawn in local
        /// coordinates lands in world coordinates; the axes need to be unit length and
        /// perpendicular to each other.
        /// </summary>
        public static Matrix3d BuildMatrix(Vector3d x, Vector3d y, Vector3d z, Point3d origin)
        {
            return Matrix3d.AlignCoordinateSystem(
                Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                origin, x, y, z);
        }
    }
}
