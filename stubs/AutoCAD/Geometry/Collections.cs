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

        protected GeometryCollection(IEnumerable<T> items)
            : base(new List<T>(items))
        {
        }

        public T[] ToArray()
        {
            T[] a = new T[Count];
            CopyTo(a, 0);
            return a;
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

        public Point3dCollection(Point3d[] points)
            : base(points)
        {
        }
    }
}
