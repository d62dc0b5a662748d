// Stand-in for AutoCAD's managed API (not Autodesk's code): PlanarEntity and Plane.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public abstract partial class PlanarEntity
    {
        public abstract Vector3d Normal { get; }

        public abstract CoordinateSystem3d GetCoordinateSystem();
    }

    [Serializable]
    public sealed partial class Plane : PlanarEntity
    {
        private readonly Point3d _origin;
        private readonly Vector3d _uAxis;
        private readonly Vector3d _vAxis;
        private readonly Vector3d _normal;

        public Plane()
            : this(Point3d.Origin, Vector3d.ZAxis)
        {
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            _origin = origin;
            _normal = normal.GetNormal();
            _uAxis = _normal.GetPerpendicularVector();
            _vAxis = _normal.CrossProduct(_uAxis);
        }

        public override Vector3d Normal => _normal;

        public Point3d PointOnPlane => _origin;

        public override CoordinateSystem3d GetCoordinateSystem()
        {
            return new CoordinateSystem3d(_origin, _uAxis, _vAxis, _normal);
        }
    }
}
