/*
 * Defines XML-friendly mirrors of AutoCAD circles, arcs, lines, points and regions, each with a
 * constructor that copies values from a live entity and a to… method that builds a new entity
 * back. Serializable_Entity_Collection holds circles, lines and regions and turns them all back
 * into entities in one pass. Regions are stored by exploding them into their boundary curves and
 * are rebuilt by joining those curves with Region.CreateFromCurves. Normals travel as
 * Serializable_Point3d and become vectors again on rebuild.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

// 基本实体类，所有可序列化对象的父类

namespace Acad_Tool
{
    public class Serializable_Entity
    {
        public string DxfName { get; set; }
    }

    /// <summary>
    /// Root object written by XmlSerializer; arcs have no list here and appear only inside regions.
    /// </summary>
    public class Serializable_Entity_Collection
    {
        public List<Serializable_Circle> Circles { get; set; }
        public List<Serializable_Line> Lines { get; set; }
        public List<Serializable_Region> Regions { get; set; }

        public Serializable_Entity_Collection()
        {
            Circles = new List<Serializable_Circle>();
            Lines = new List<Serializable_Line>();
            Regions = new List<Serializable_Region>();
        }

        /// <summary>
        /// Output order is circles, then lines, then regions; a failed conversion adds a null
        /// entry, so callers must check each element.
        /// </summary>
        public List<Entity> toEntitys()
        {
            List<Entity> list = new List<Entity>();
            foreach (Serializable_Circle item in Circles)
            {
                list.Add(item.toCircle());
            }
            foreach (Serializable_Line item in Lines)
            {
                list.Add(item.toLine());
            }
            foreach (Serializable_Region item in Regions)
            {
                list.Add(item.toRegion());
            }
            return list;
        }

    }

    // 可被转换为xml的圆实体
    public class Serializable_Circle : Serializable_Entity
    {
        /// <summary>
        /// These stay null after the parameterless constructor until the XML supplies them.
        /// </summary>
        public Serializable_Point3d Center;
        public Serializable_Point3d Normal;
        public double Radius;

        public Serializable_Circle()
        {

        }

        public Serializable_Circle(Circle circle)
        {
            this.Center = new Serializable_Point3d(circle.Center);
            // The normal vector's components are stored as a point, e.g. a circle in the XY plane
            // stores Normal (0, 0, 1).
            this.Radius = circle.Radius;
            //类型转换，向量->点（终点）
            this.Normal = new Serializable_Point3d(new Point3d(circle.Normal.X, circle.Normal.Y, circle.Normal.Z));
        }

        // 将xml中的对象转换为AutoCAD中的对象，有利于在AutoCAD中直接操作使用
        public Circle toCircle()
        {
            // Any exception, including a missing Center or Normal, yields null instead of
            // propagating.
            try
            {
                //类型转换，点->向量
                return new Circle(Center.toPoint3d(), Normal.toPoint3d().GetAsVector(), Radius);
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }



    // 可被转换为xml的圆弧
    public class Serializable_Arc : Serializable_Circle
    {
        /// <summary>
        /// Angles as the Arc reports them, in radians.
        /// </summary>
        public double StartAngle;
        public double EndAngle;

        public Serializable_Arc()
        {

        }

        public Serializable_Arc(Arc arc)
        {
            this.Center = new Serializable_Point3d(arc.Center);
            this.Radius = arc.Radius;
            this.Normal = new Serializable_Point3d(new Point3d(arc.Normal.X, arc.Normal.Y, arc.Normal.Z));
            this.StartAngle = arc.StartAngle;
            this.EndAngle = arc.EndAngle;
        }

        // 将xml中的对象转换为AutoCAD中的对象，有利于在AutoCAD中直接操作使用
        public Arc toArc()
        {
            // Unlike toCircle there is no handler here, so exceptions reach the caller; toRegion
            // catches them.
            return new Arc(Center.toPoint3d(), Normal.toPoint3d().GetAsVector(), Radius, StartAngle, EndAngle);
        }
    }



    // 可被转换成xml的线
    public class Serializable_Line : Serializable_Entity
    {
        public Serializable_Point3d startP;
        public Serializable_Point3d endP;

        public Serializable_Line()
        {

        }

        public Serializable_Line(Line line)
        {
            startP = new Serializable_Point3d(line.StartPoint);
            endP = new Serializable_Point3d(line.EndPoint);
        }

        // 将xml中的对象转换为AutoCAD中的对象，有利于在AutoCAD中直接操作使用
        public Line toLine()
        {
            try
            {
                // Returns null if either endpoint is missing or construction throws.
                return new Line(startP.toPoint3d(), endP.toPoint3d());
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }


    // 可被转化为xml文件的点
    public class Serializable_Point3d : Serializable_Entity
    {
        public double x;
        public double y;
        public double z;

        public Serializable_Point3d()
        {

        }

        public Serializable_Point3d(Point3d Point)
        {
            this.x = Point.X;
            this.y = Point.Y;
            this.z = Point.Z;
        }

        // 将xml中的对象转换为AutoCAD中的对象，有利于在AutoCAD中直接操作使用
        public Point3d toPoint3d()
        {
            return new Point3d(x, y, z);
        }
    }


    // 可被转换成xml的区域
    public class Serializable_Region : Serializable_Entity
    {
        /// <summary>
        /// Null after the parameterless constructor unless the XML supplies them, which is why
        /// toRegion checks each list.
        /// </summary>
        public List<Serializable_Line> sLines { get; set; }
        public List<Serializable_Circle> sCircles { get; set; }
        public List<Serializable_Arc> sArcs { get; set; }

        public Serializable_Region()
        {

        }

        public Serializable_Region(Region reg)
        {
            sLines = new List<Serializable_Line>();
            sCircles = new List<Serializable_Circle>();
            sArcs = new List<Serializable_Arc>();

            DBObjectCollection dBObjectCollection = new DBObjectCollection();
            // Explode fills the collection with new curves outside any database; they are disposed
            // once copied.
            reg.Explode(dBObjectCollection);

            foreach (DBObject curves in dBObjectCollection)
            {
                //区域分解后包括直线、圆弧和圆
                Curve curve = curves as Curve;
                if (curve == null)
                    continue;
                #region 若为圆
                //当对象闭合时认为是圆
                else if (curve.Closed)
                {
                    // Any closed curve other than a Circle, such as a closed ellipse, is dropped.
                    Circle circle = curve as Circle;
                    if (circle == null)
                        continue;
                    sCircles.Add(new Serializable_Circle(circle));
                }
                #endregion
                #region 若为圆弧
                else if (curve is Arc arc)
                {
                    // An arc is checked after the closed test, since an arc is never closed.
                    sArcs.Add(new Serializable_Arc(arc));
                }
                #endregion
                #region 若为直线
                else
                {
                    // Open curves that are not lines, such as splines, are dropped.
                    Line line = curve as Line;
                    if (line == null)
                        continue;
                    sLines.Add(new Serializable_Line(line));
                }
                #endregion

            }
            // Safe to dispose here because each Serializable_* copy holds plain values, not
            // references to the curves.
            foreach (DBObject obj in dBObjectCollection)
            {
                obj.Dispose();
            }
        }

        // 将xml中的对象转换为AutoCAD中的对象，有利于在AutoCAD中直接操作使用
        public Region toRegion()
        {
            DBObjectCollection result = new DBObjectCollection();

            try
            {
                if (sLines != null)
                {
                    foreach (var item in sLines)
                    {
                        // A null from toLine or toCircle is added as it is.
                        result.Add(item.toLine());
                    }
                }

                if (sCircles != null)
                {
                    foreach (var item in sCircles)
                    {
                        result.Add(item.toCircle());
                    }
                }

                if (sArcs != null)
                {
                    foreach (var item in sArcs)
                    {
                        result.Add(item.toArc());
                    }
                }
                // Only the first region is kept; if the curves form no closed loop the call or the
                // index throws, and the catch returns null.
                Region reg = Region.CreateFromCurves(result)[0] as Region;
                foreach (DBObject obj in result)
                {
                    // The curves are no longer needed because the region holds its own geometry.
                    obj?.Dispose();
                }
                return reg;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }

}
