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

    [Serializable]
    public partial class Point2dCollection : GeometryCollection<Point2d>
    {
        public Point2dCollection()
        {
        }

        public Point2dCollection(Point2d[] points)
            : base(points)
        {
        }
    }

    [Serializable]
    public partial class Vector3dCollection : GeometryCollection<Vector3d>
    {
        public Vector3dCollection()
        {
        }

        public Vector3dCollection(Vector3d[] vectors)
            : base(vectors)
        {
        }
    }

    [Serializable]
    public partial class DoubleCollection : GeometryCollection<double>
    {
        public DoubleCollection()
        {
        }

        public DoubleCollection(double[] values)
            : base(values)
        {
        }
    }

    [Serializable]
    public partial class IntegerCollection : GeometryCollection<int>
    {
        public IntegerCollection()
        {
        }

        public IntegerCollection(int[] values)
            : base(values)
        {
        }
    }
}
