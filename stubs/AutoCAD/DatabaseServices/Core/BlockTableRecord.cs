// Stand-in for AutoCAD's managed API (not Autodesk's code): BlockTableRecord, UnitsValue, UnitsConverter and XrefStatus.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum UnitsValue
    {
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Miles = 3,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
        Kilometers = 7,
        Microinches = 8,
        Mils = 9,
        Yards = 10,
        Angstroms = 11,
        Nanometers = 12,
        Microns = 13,
        Decimeters = 14,
        Dekameters = 15,
        Hectometers = 16,
        Gigameters = 17,
        Astronomical = 18,
        LightYears = 19,
        Parsecs = 20,
    }

    public enum XrefStatus
    {
        NotAnXref = 0,
        Resolved = 1,
        Unloaded = 2,
        Unreferenced = 3,
        FileNotFound = 4,
        Unresolved = 5,
    }

    public static partial class UnitsConverter
    {
        // metres per unit, indexed by UnitsValue
        private static readonly double[] meters =
        {
            1.0, 0.0254, 0.3048, 1609.344, 0.001, 0.01, 1.0, 1000.0, 0.0254e-6, 0.0254e-3, 0.9144,
            1e-10, 1e-9, 1e-6, 0.1, 10.0, 100.0, 1e9, 1.495978707e11, 9.4607304725808e15, 3.0856775814913673e16,
        };

        public static double GetConversionFactor(UnitsValue from, UnitsValue to)
        {
            if (from == UnitsValue.Undefined || to == UnitsValue.Undefined)
            {
                return 1.0;
            }
            return meters[(int)from] / meters[(int)to];
        }
    }

    [Serializable]
    public sealed partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private readonly List<ObjectId> entities = new List<ObjectId>();

        public Point3d Origin { get; set; } = Point3d.Origin;

        public UnitsValue Units { get; set; } = UnitsValue.Undefined;

        public bool Explodable { get; set; } = true;

        public string PathName { get; set; } = "";

        public bool IsFromExternalReference => PathName.Length > 0;

        public bool IsFromOverlayReference { get; set; }

        /// <summary>
        /// Only NotAnXref, Resolved or FileNotFound come out here, judged by whether the path
        /// exists right now, unlike AutoCAD, which reports the state recorded when references were
        /// resolved, such as Unloaded or Unresolved.
        /// </summary>
        public XrefStatus XrefStatus => !IsFromExternalReference ? XrefStatus.NotAnXref
            : System.IO.File.Exists(PathName) ? XrefStatus.Resolved : XrefStatus.FileNotFound;

        public bool IsLayout => Name.Equals(ModelSpace, StringComparison.OrdinalIgnoreCase)
            || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);

        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;

        // A block is dynamic when anonymous representations of it exist.
        public bool IsDynamicBlock => !IsAnonymous && GetAnonymousBlockIds().Count > 0;

        public bool HasAttributeDefinitions
        {
            get
            {
                foreach (ObjectId id in this)
                {
                    if (id.DBObject is AttributeDefinition)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public ObjectId AppendEntity(Entity entity)
        {
            // This stub does not check that the block is open for write, unlike AutoCAD, which
            // throws NotOpenForWrite.
            if (entity == null)
            {
                throw new Runtime.Exception(ErrorStatus.NullEntityPointer);
            }
            if (Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            if (!entity.ObjectId.IsNull)
            {
                throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            }
            entity.OwnerId = ObjectId;
            entities.Add(ObjectId.Null);
            ObjectId id = Database.AddDBObject(entity);
            entities[entities.Count - 1] = id;
            return id;
        }

        // Puts an object of this database that already names this block its owner into the block.
        internal void Adopt(ObjectId id)
        {
            if (!entities.Contains(id))
            {
                entities.Add(id);
            }
        }

        internal void ClearEntities()
        {
            entities.Clear();
        }

        // Anonymous blocks whose references name this block as their dynamic block.
        public ObjectIdCollection GetAnonymousBlockIds()
        {
            ObjectIdCollection result = new ObjectIdCollection();
            if (Database == null)
            {
                return result;
            }
            foreach (DBObject obj in Database.Objects(false))
            {
                BlockReference br = obj as BlockReference;
                if (br != null && br.DynamicBlockTableRecord == ObjectId && br.BlockTableRecord != ObjectId
                    && !br.BlockTableRecord.IsErased && !result.Contains(br.BlockTableRecord))
                {
                    result.Add(br.BlockTableRecord);
                }
            }
            return result;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (ObjectId id in entities.ToArray())
            {
                if (!id.IsErased && !id.IsNull)
                {
                    yield return id;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
