// Stand-in for AutoCAD's managed API (not Autodesk's code): CoordinateSystem3d.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public partial struct CoordinateSystem3d
    {
        private readonly Point3d _origin;
        private readonly Vector3d _xAxis;
        private readonly Vector3d _yAxis;
        private readonly Vector3d _zAxis;

        /// <summary>
        /// Internal here, with the Z axis passed in; AutoCAD's public constructor takes only the
        /// origin and the X and Y axes.
        /// </summary>
        internal CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            _origin = origin;
            _xAxis = xAxis;
            _yAxis = yAxis;
            _zAxis = zAxis;
        }

        public Point3d Origin => _origin;

        public Vector3d Xaxis => _xAxis;

        public Vector3d Yaxis => _yAxis;

        public Vector3d Zaxis => _zAxis;

        public override string ToString() => "(" + _origin + "," + _xAxis + "," + _yAxis + "," + _zAxis + ")";
    }
}
