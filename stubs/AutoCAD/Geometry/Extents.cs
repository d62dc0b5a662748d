// Stand-in for AutoCAD's managed API (not Autodesk's code): Extents3d.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Mutable like AutoCAD's: AddPoint/AddExtents change the value. A default value is
    // empty: the first point added sets both corners.
    [Serializable]
    public partial struct Extents3d
    {
        private Point3d _min;
        private Point3d _max;
        private bool _set;

        public Extents3d(Point3d min, Point3d max)
        {
            _min = min;
            _max = max;
            _set = true;
        }

        public Point3d MinPoint => _min;

        public Point3d MaxPoint => _max;

        public void Set(Point3d min, Point3d max)
        {
            _min = min;
            _max = max;
            _set = true;
        }

        public void AddPoint(Point3d p)
        {
            if (!_set)
            {
                Set(p, p);
                return;
            }
            _min = new Point3d(Math.Min(_min.X, p.X), Math.Min(_min.Y, p.Y), Math.Min(_min.Z, p.Z));
            _max = new Point3d(Math.Max(_max.X, p.X), Math.Max(_max.Y, p.Y), Math.Max(_max.Z, p.Z));
        }

        public void AddExtents(Extents3d other)
        {
            if (!other._set)
            {
                return;
            }
            AddPoint(other.MinPoint);
            AddPoint(other.MaxPoint);
        }

        public override string ToString() => "(" + _min + "," + _max + ")";
    }
}
