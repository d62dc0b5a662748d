// Stand-in for AutoCAD's managed API (not Autodesk's code): BlockReference, its AttributeCollection and dynamic block properties.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public partial class BlockReference : Entity
    {
        private ObjectId blockTableRecord;
        private ObjectId dynamicBlockTableRecord;
        private Point3d position;
        private Vector3d normal = Vector3d.ZAxis;
        private double rotation;
        private Scale3d scaleFactors = new Scale3d(1, 1, 1);
        private List<ObjectId> attributeIds = new List<ObjectId>();
        private List<DynamicBlockReferenceProperty> dynamicProperties = new List<DynamicBlockReferenceProperty>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            this.position = position;
            this.blockTableRecord = blockTableRecord;
        }

        public Point3d Position
        {
            get => position;
            set => position = value;
        }

        public double Rotation
        {
            get => rotation;
            set => rotation = value;
        }

        public Scale3d ScaleFactors
        {
            get => scaleFactors;
            set => scaleFactors = value;
        }

        public ObjectId BlockTableRecord
        {
            get => blockTableRecord;
            set => blockTableRecord = value;
        }

        // The definition the user inserted: for a dynamic block the named record behind its anonymous one.
        public ObjectId DynamicBlockTableRecord => dynamicBlockTableRecord.IsNull ? blockTableRecord : dynamicBlockTableRecord;

        public ObjectId AnonymousBlockTableRecord => dynamicBlockTableRecord.IsNull ? ObjectId.Null : blockTableRecord;

        public string Name => (blockTableRecord.DBObject as BlockTableRecord)?.Name ?? "";

        public bool IsDynamicBlock => dynamicProperties.Count > 0
            || (DynamicBlockTableRecord.DBObject as BlockTableRecord)?.IsDynamicBlock == true;

        public double UnitFactor
        {
            get
            {
                BlockTableRecord btr = blockTableRecord.DBObject as BlockTableRecord;
                Database db = Database ?? blockTableRecord.Database;
                if (btr == null || db == null || btr.Units == UnitsValue.Undefined || db.Insunits == UnitsValue.Undefined)
                {
                    return 1.0;
                }
                return UnitsConverter.GetConversionFactor(btr.Units, db.Insunits);
            }
        }

        private Point3d BlockOrigin => (blockTableRecord.DBObject as BlockTableRecord)?.Origin ?? Point3d.Origin;

        public Matrix3d BlockTransform
        {
            get
            {
                CoordinateSystem3d ocs = Matrix3d.PlaneToWorld(normal).CoordinateSystem3d;
                Vector3d x = (ocs.Xaxis * Math.Cos(rotation) + ocs.Yaxis * Math.Sin(rotation)) * scaleFactors.X;
                Vector3d y = (ocs.Xaxis * -Math.Sin(rotation) + ocs.Yaxis * Math.Cos(rotation)) * scaleFactors.Y;
                Vector3d z = normal * scaleFactors.Z;
                Point3d o = BlockOrigin;
                Point3d t = position - x * o.X - y * o.Y - z * o.Z;
                return new Matrix3d(new double[]
                {
                    x.X, y.X, z.X, t.X,
                    x.Y, y.Y, z.Y, t.Y,
                    x.Z, y.Z, z.Z, t.Z,
                    0, 0, 0, 1,
                });
            }
            set => SetFromTransform(value);
        }

        // Position, normal, rotation and scales read back from a block transform (mirrors become a negative X scale).
        private void SetFromTransform(Matrix3d m)
        {
            Vector3d x = new Vector3d(m[0, 0], m[1, 0], m[2, 0]);
            Vector3d y = new Vector3d(m[0, 1], m[1, 1], m[2, 1]);
            Vector3d z = new Vector3d(m[0, 2], m[1, 2], m[2, 2]);
            bool mirror = EntGeom.Det(m) < 0;
            normal = z.GetNormal();
            Vector3d xUnit = mirror ? x.GetNormal().Negate() : x.GetNormal();
            Vector3d yUnit = normal.CrossProduct(xUnit);
            scaleFactors = new Scale3d(mirror ? -x.Length : x.Length, y.DotProduct(yUnit), z.Length);
            rotation = EntGeom.OcsAngle(xUnit, normal);
            position = BlockOrigin.TransformBy(m);
        }

        public override void TransformBy(Matrix3d transform)
        {
            SetFromTransform(transform * BlockTransform);
            foreach (ObjectId id in attributeIds)
            {
                if (!id.IsErased)
                {
                    (id.DBObject as AttributeReference)?.TransformBy(transform);
                }
            }
        }

        internal override void DetachCopy()
        {
            attributeIds = new List<ObjectId>();
        }

        internal List<ObjectId> AttributeIds => attributeIds;

        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection =>
            new DynamicBlockReferencePropertyCollection(dynamicProperties);

        // The definition's entities, visible ones only, in world coordinates.
        private IEnumerable<Entity> DefinitionEntities()
        {
            BlockTableRecord btr = blockTableRecord.DBObject as BlockTableRecord;
            if (btr == null)
            {
                yield break;
            }
            foreach (ObjectId id in btr)
            {
                if (!id.IsErased && id.DBObject is Entity e)
                {
                    yield return e;
                }
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                Matrix3d xf = BlockTransform;
                Extents3d? ext = null;
                foreach (Entity e in DefinitionEntities())
                {
                    if (!e.Visible || (e is AttributeDefinition ad && !ad.Constant))
                    {
                        continue;
                    }
                    Extents3d? part = e.GetTransformedCopy(xf).Bounds;
                    if (part.HasValue)
                    {
                        ext = EntGeom.Add(EntGeom.Add(ext, part.Value.MinPoint), part.Value.MaxPoint);
                    }
                }
                foreach (ObjectId id in attributeIds)
                {
                    if (!id.IsErased && id.DBObject is AttributeReference ar && !ar.Invisible)
                    {
                        Extents3d? part = ar.Bounds;
                        if (part.HasValue)
                        {
                            ext = EntGeom.Add(EntGeom.Add(ext, part.Value.MinPoint), part.Value.MaxPoint);
                        }
                    }
                }
                if (!ext.HasValue)
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                }
                return ext.Value;
            }
        }

        // Copies of the definition's entities (attribute definitions included, attribute references not) placed in world coordinates.
        public override void Explode(DBObjectCollection entitySet)
        {
            Matrix3d xf = BlockTransform;
            foreach (Entity e in DefinitionEntities())
            {
                entitySet.Add(e.GetTransformedCopy(xf));
            }
        }

        // Adds the exploded entities to the space that holds this reference; nested references keep their attributes.
        public void ExplodeToOwnerSpace()
        {
            BlockTableRecord space = OwnerId.DBObject as BlockTableRecord;
            if (space == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            Matrix3d xf = BlockTransform;
            foreach (Entity e in new List<Entity>(DefinitionEntities()))
            {
                CopyInto(space, e, xf);
            }
        }

        // Points the reference at a new ordinary block holding a copy of what it shows now.
        public void ConvertToStaticBlock(string newBlockName)
        {
            Database db = Database;
            if (db == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            BlockTableRecord source = blockTableRecord.DBObject as BlockTableRecord;
            BlockTable table = db.BlockTableId.DBObject as BlockTable;
            BlockTableRecord record = new BlockTableRecord();
            record.Name = newBlockName;
            record.Origin = source?.Origin ?? Point3d.Origin;
            ObjectId recordId = table.Add(record);
            if (source != null)
            {
                foreach (Entity e in new List<Entity>(DefinitionEntities()))
                {
                    CopyInto(record, e, Matrix3d.Identity);
                }
            }
            blockTableRecord = recordId;
            dynamicBlockTableRecord = ObjectId.Null;
            dynamicProperties.Clear();
        }

        private static void CopyInto(BlockTableRecord space, Entity e, Matrix3d xf)
        {
            Entity copy = e.GetTransformedCopy(xf);
            space.AppendEntity(copy);
            if (e is BlockReference nested && copy is BlockReference nestedCopy)
            {
                foreach (ObjectId id in nested.attributeIds)
                {
                    if (!id.IsErased && id.DBObject is AttributeReference ar)
                    {
                        nestedCopy.AttributeCollection.AppendAttribute((AttributeReference)ar.GetTransformedCopy(xf));
                    }
                }
            }
        }
    }

    public sealed partial class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;

        internal AttributeCollection(BlockReference owner)
        {
            this.owner = owner;
        }

        private List<ObjectId> Live => owner.AttributeIds.FindAll(id => !id.IsErased);

        public ObjectId this[int index] => Live[index];

        // The attribute joins the reference's database, owned by the reference.
        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            Database db = owner.Database;
            if (db == null)
            {
                throw new Runtime.Exception(ErrorStatus.NoDatabase);
            }
            if (attributeToAdd.ObjectId.IsNull)
            {
                db.AddDBObject(attributeToAdd);
            }
            attributeToAdd.OwnerId = owner.ObjectId;
            owner.AttributeIds.Add(attributeToAdd.ObjectId);
            return attributeToAdd.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Live.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Serializable]
    public sealed partial class DynamicBlockReferenceProperty
    {
        private readonly string propertyName;
        private readonly bool readOnly;
        private object value;

        internal DynamicBlockReferenceProperty(string propertyName, object value, bool readOnly)
        {
            this.propertyName = propertyName;
            this.value = value;
            this.readOnly = readOnly;
        }

        public string PropertyName => propertyName;

        public bool ReadOnly => readOnly;

        public object Value
        {
            get => value;
            // Setting a value here only stores it, converted to the old value's type; AutoCAD also
            // checks it against the property's allowed values and rebuilds the geometry of the
            // reference's anonymous block.
            set
            {
                if (readOnly)
                {
                    throw new Runtime.Exception(ErrorStatus.NotApplicable);
                }
                this.value = this.value == null || value == null ? value : Convert.ChangeType(value, this.value.GetType());
            }
        }

        // The DWG data type of the value: 1 real, 2 32-bit integer, 3 16-bit integer, 4 byte, 5 text.
        public short PropertyTypeCode
        {
            get
            {
                switch (value)
                {
                    case double _:
                        return 1;
                    case int _:
                        return 2;
                    case short _:
                        return 3;
                    case byte _:
                        return 4;
                    case string _:
                        return 5;
                    default:
                        return 0;
                }
            }
        }
    }

    public sealed partial class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>
    {
        private readonly List<DynamicBlockReferenceProperty> items;

        internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public DynamicBlockReferenceProperty this[int index] => items[index];

        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
