/*
 * Treats two vectors as coincident when |a×b| ≤ tol·|a|·|b|, that is, when the sine of their angle
 * is at most tol. A zero vector always passes.
 */
using Autodesk.AutoCAD.Geometry;

namespace Acad_Tool
{
    public static class Vector_Handler
    {
        public static bool check_coincidence(double tol, Vector3d a, Vector3d b)
        {
            return a.CrossProduct(b).Length <= tol * a.Length * b.Length;
        }
    }
}
