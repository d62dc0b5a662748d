// Stand-in for AutoCAD's managed API (not Autodesk's code): geometry value collections.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public abstract partial class GeometryCollection<T> : Collection<T>, IDisposable
    {
        protected GeometryCollection()
        {
        }

        public void Dispose()
        {
        }
    }

    [Serializable]
    public partial class Point3dCollection : GeometryCollection<Point3d>
    {
        public Point3dCollection()
        {
        }
    }
}
