// Stand-in for AutoCAD's managed API (not Autodesk's code): symbol tables and their records (layers, linetypes, styles...).
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> records = new List<ObjectId>();

        public ObjectId this[string key]
        {
            get
            {
                ObjectId id = Find(key);
                if (id.IsNull)
                {
                    throw new Runtime.Exception(ErrorStatus.KeyNotFound);
                }
                return id;
            }
        }

        public bool Has(string key)
        {
            return !Find(key).IsNull;
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (value == null)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectPointer);
            }
            if (Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            if (string.IsNullOrEmpty(value.Name))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName);
            }
            value.Name = UniqueName(value.Name);
            if (Has(value.Name))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateRecordName);
            }
            value.OwnerId = ObjectId;
            ObjectId id = Database.AddDBObject(value);
            records.Add(id);
            return id;
        }

        // Anonymous names ("*U", "*D"...) get a number, as AutoCAD does.
        internal virtual string UniqueName(string name)
        {
            return name;
        }

        // Puts an object of this database that already names this table its owner into the table.
        internal void Adopt(ObjectId id)
        {
            if (!records.Contains(id))
            {
                records.Add(id);
            }
        }

        internal ObjectId Find(string key)
        {
            foreach (ObjectId id in records)
            {
                SymbolTableRecord rec = id.DBObject as SymbolTableRecord;
                if (rec != null && !id.IsErased && string.Equals(rec.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }
            }
            return ObjectId.Null;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (ObjectId id in records.ToArray())
            {
                if (!id.IsErased)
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

    [Serializable]
    public abstract partial class SymbolTableRecord : DBObject
    {
        private string name = "";

        public string Name
        {
            get => name;
            set
            {
                if (value == null)
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidInput);
                }
                SymbolTable table = OwnerId.DBObject as SymbolTable;
                if (table != null && !string.Equals(name, value, StringComparison.OrdinalIgnoreCase) && table.Has(value))
                {
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName);
                }
                name = value;
            }
        }
    }

    [Serializable]
    public sealed partial class BlockTable : SymbolTable
    {
        internal override string UniqueName(string name)
        {
            if (name.Length != 2 || name[0] != '*' || !char.IsLetter(name[1]))
            {
                return name;
            }
            for (int i = 1; ; i++)
            {
                if (!Has(name + i))
                {
                    return name + i;
                }
            }
        }
    }

    [Serializable]
    public sealed partial class LayerTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class LinetypeTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class TextStyleTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class DimStyleTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class RegAppTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class UcsTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class ViewportTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class ViewTable : SymbolTable
    {
    }

    [Serializable]
    public sealed partial class LayerTableRecord : SymbolTableRecord
    {
        private Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public Color Color
        {
            get => color;
            set => color = value;
        }

        public bool IsFrozen { get; set; }

        public bool IsOff { get; set; }

        public bool IsLocked { get; set; }

        public ObjectId LinetypeObjectId { get; set; }
    }

    [Serializable]
    public sealed partial class LinetypeTableRecord : SymbolTableRecord
    {
    }

    [Serializable]
    public sealed partial class TextStyleTableRecord : SymbolTableRecord
    {
    }

    [Serializable]
    public sealed partial class DimStyleTableRecord : SymbolTableRecord
    {
    }

    [Serializable]
    public sealed partial class RegAppTableRecord : SymbolTableRecord
    {
    }

    [Serializable]
    public sealed partial class UcsTableRecord : SymbolTableRecord
    {
    }

    [Serializable]
    public abstract partial class AbstractViewTableRecord : SymbolTableRecord
    {
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    }

    [Serializable]
    public sealed partial class ViewportTableRecord : AbstractViewTableRecord
    {
    }

    public static partial class SymbolUtilityServices
    {
        public static bool IsBlockModelSpaceName(string name)
        {
            return string.Equals(name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBlockPaperSpaceName(string name)
        {
            return name != null && name.StartsWith(BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBlockLayoutName(string name)
        {
            return IsBlockModelSpaceName(name) || IsBlockPaperSpaceName(name);
        }
    }
}
