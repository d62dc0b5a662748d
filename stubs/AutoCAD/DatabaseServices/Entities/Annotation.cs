// Stand-in for AutoCAD's managed API (not Autodesk's code): MLeader with ContentType, and Viewport.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum ContentType
    {
        NoneContent = 0,
        BlockContent = 1,
        MTextContent = 2,
        ToleranceContent = 3,
    }

    [Serializable]
    public partial class MLeader : Entity
    {
        [Serializable]
        private sealed class LeaderLine
        {
            internal int Leader;
            internal List<Point3d> Vertices = new List<Point3d>();
        }

        private int leaderCount;
        private List<LeaderLine> lines = new List<LeaderLine>();
        private ContentType contentType = ContentType.MTextContent;
        private MText mtext;

        public MLeader()
        {
        }

        public int AddLeader()
        {
            return leaderCount++;
        }

        public int AddLeaderLine(int leaderIndex)
        {
            lines.Add(new LeaderLine { Leader = leaderIndex });
            return lines.Count - 1;
        }

        public void AddFirstVertex(int leaderLineIndex, Point3d point)
        {
            lines[leaderLineIndex].Vertices.Insert(0, point);
        }

        public void AddLastVertex(int leaderLineIndex, Point3d point)
        {
            lines[leaderLineIndex].Vertices.Add(point);
        }

        public ContentType ContentType
        {
            get => contentType;
            set => contentType = value;
        }

        // The content is held as a copy, as AutoCAD does.
        public MText MText
        {
            get => mtext == null ? null : (MText)mtext.Clone();
            set => mtext = value == null ? null : (MText)value.Clone();
        }

        public override void TransformBy(Matrix3d transform)
        {
            foreach (LeaderLine line in lines)
            {
                for (int i = 0; i < line.Vertices.Count; i++)
                {
                    line.Vertices[i] = line.Vertices[i].TransformBy(transform);
                }
            }
            mtext?.TransformBy(transform);
        }

        /// <summary>
        /// Extents here cover only the leader-line vertices and any MText content; AutoCAD's
        /// extents also include block content, arrowheads and the landing.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d? ext = null;
                foreach (LeaderLine line in lines)
                {
                    foreach (Point3d p in line.Vertices)
                    {
                        ext = EntGeom.Add(ext, p);
                    }
                }
                if (contentType == ContentType.MTextContent && mtext != null)
                {
                    Extents3d t = mtext.GeometricExtents;
                    ext = EntGeom.Add(EntGeom.Add(ext, t.MinPoint), t.MaxPoint);
                }
                if (!ext.HasValue)
                {
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
                }
                return ext.Value;
            }
        }
    }

    [Serializable]
    public partial class Viewport : Entity
    {
        private Point3d centerPoint;
        private double width;
        private double height;
        private Vector3d viewDirection = Vector3d.ZAxis;
        private bool on;

        public Viewport()
        {
        }

        public Point3d CenterPoint
        {
            get => centerPoint;
            set => centerPoint = value;
        }

        public double Width
        {
            get => width;
            set => width = value;
        }

        public double Height
        {
            get => height;
            set => height = value;
        }

        public Vector3d ViewDirection
        {
            get => viewDirection;
            set => viewDirection = value;
        }

        // AutoCAD turns a viewport on only once it is in the database
        public bool On
        {
            get => on;
            set => on = Database != null ? value : throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
        }

        public override void TransformBy(Matrix3d transform)
        {
            double scale = EntGeom.PlaneScale(Vector3d.ZAxis, transform);
            centerPoint = centerPoint.TransformBy(transform);
            width *= scale;
            height *= scale;
        }

        public override Extents3d GeometricExtents => new Extents3d(
            centerPoint - new Vector3d(width / 2, height / 2, 0),
            centerPoint + new Vector3d(width / 2, height / 2, 0));
    }
}
