/*
 * Pairs an AutoCAD Point3d with an isMarked flag that starts true; the parameterless constructor
 * puts the point at the origin.
 */
using Autodesk.AutoCAD.Geometry;

namespace Acad_Tool
{
    internal class CustomizedPoint3d
    {
        public CustomizedPoint3d(Point3d pt)
        {
            Point = pt;
        }
        public CustomizedPoint3d()
        {
            Point = new Point3d(0, 0, 0);
        }
        public Point3d Point { get; set; }

        public bool isMarked = true;
    }
}
