// Stand-in for AutoCAD's managed API (not Autodesk's code): Entity, the base of every drawable object.
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public abstract partial class Entity : DBObject
    {
        private string layer = "0";
        private Color color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        private string linetype = "ByLayer";
        private bool visible = true;

        [NonSerialized]
        internal bool highlighted;

        public string Layer
        {
            get => layer;
            set => layer = value;
        }

        public ObjectId LayerId
        {
            get => FindRecord(Database?.LayerTableId ?? ObjectId.Null, layer);
            set => layer = ((SymbolTableRecord)value.DBObject).Name;
        }

        public Color Color
        {
            get => color;
            set => color = value;
        }

        public short ColorIndex
        {
            get => color.ColorIndex;
            set => color = Color.FromColorIndex(ColorMethod.ByAci, value);
        }

        public string Linetype
        {
            get => linetype;
            set => linetype = value;
        }

        public bool Visible
        {
            get => visible;
            set => visible = value;
        }

        internal bool IsHighlighted => highlighted;

        /// <summary>
        /// Only sets a flag in this stub; in AutoCAD, Highlight also redraws the entity highlighted
        /// in the editor.
        /// </summary>
        public void Highlight()
        {
            highlighted = true;
        }

        public void Unhighlight()
        {
            highlighted = false;
        }

        // Display notification only: the stand-in draws nothing.
        public void RecordGraphicsModified(bool setModified)
        {
        }

        public void SetDatabaseDefaults()
        {
            SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        }

        public virtual void SetDatabaseDefaults(Database db)
        {
            if (db == null)
            {
                return;
            }
            SymbolTableRecord clayer = db.Clayer.DBObject as SymbolTableRecord;
            layer = clayer == null ? "0" : clayer.Name;
            // In this stub, colour and linetype are always reset to ByLayer, whatever the
            // database's current colour and linetype; AutoCAD's SetDatabaseDefaults takes those
            // from the database's current settings instead.
            color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            linetype = "ByLayer";
        }

        public virtual void TransformBy(Matrix3d transform)
        {
            throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        public virtual Entity GetTransformedCopy(Matrix3d transform)
        {
            Entity copy = (Entity)Clone();
            copy.DetachCopy();
            copy.TransformBy(transform);
            return copy;
        }

        // A copy made outside the database drops what it cannot share with the original (attribute ids).
        internal virtual void DetachCopy()
        {
        }

        public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);

        public Extents3d? Bounds
        {
            get
            {
                try
                {
                    return GeometricExtents;
                }
                catch (Runtime.Exception)
                {
                    return null;
                }
            }
        }

        public virtual void Explode(DBObjectCollection entitySet)
        {
            throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        internal static ObjectId FindRecord(ObjectId tableId, string name)
        {
            SymbolTable table = tableId.DBObject as SymbolTable;
            return table != null && name != null && table.Has(name) ? table[name] : ObjectId.Null;
        }

        // The entity's properties (layer, colour, linetype, visibility) given to another one.
        internal void CopyPropertiesTo(Entity other)
        {
            other.layer = layer;
            other.color = color;
            other.linetype = linetype;
            other.visible = visible;
        }
    }

    // Small geometry helpers shared by the entities.
    internal static class EntGeom
    {
        internal static double Det(Matrix3d m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }

        // The image of a plane's normal under m: perpendicular to the transformed plane, on the side m sends the normal.
        internal static Vector3d TransformNormal(Vector3d normal, Matrix3d m)
        {
            Vector3d n = normal.GetNormal();
            Vector3d u = n.GetPerpendicularVector();
            Vector3d v = n.CrossProduct(u);
            Vector3d r = u.TransformBy(m).CrossProduct(v.TransformBy(m));
            if (Det(m) < 0)
            {
                r = r.Negate();
            }
            return r.GetNormal();
        }

        // How much m stretches lengths in the plane of the normal (uniform scale assumed).
        internal static double PlaneScale(Vector3d normal, Matrix3d m)
        {
            return normal.GetNormal().GetPerpendicularVector().TransformBy(m).Length;
        }

        // Angle of a direction in the object coordinate system of the normal.
        internal static double OcsAngle(Vector3d direction, Vector3d normal)
        {
            CoordinateSystem3d cs = Matrix3d.PlaneToWorld(normal).CoordinateSystem3d;
            double a = Math.Atan2(direction.DotProduct(cs.Yaxis), direction.DotProduct(cs.Xaxis));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        internal static Vector3d OcsDirection(double angle, Vector3d normal)
        {
            CoordinateSystem3d cs = Matrix3d.PlaneToWorld(normal).CoordinateSystem3d;
            return cs.Xaxis * Math.Cos(angle) + cs.Yaxis * Math.Sin(angle);
        }

        internal static Extents3d Add(Extents3d? ext, Point3d p)
        {
            if (!ext.HasValue)
            {
                return new Extents3d(p, p);
            }
            Extents3d e = ext.Value;
            e.AddPoint(p);
            return e;
        }
    }
}
