// Stand-in for AutoCAD's managed API (not Autodesk's code): copying objects with remapped ObjectIds and finding the ids they hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static partial class DbCloner
    {
        // During a copy every ObjectId is written as an index into a table of slots and read back mapped.
        private sealed partial class CloneContext : IIdSerializationContext
        {
            private readonly List<DbSlot> table = new List<DbSlot>();
            private readonly Dictionary<DbSlot, int> index = new Dictionary<DbSlot, int>();
            private readonly Func<DbSlot, DbSlot> map;

            internal CloneContext(Func<DbSlot, DbSlot> map)
            {
                this.map = map;
            }

            public void Write(SerializationInfo info, DbSlot slot)
            {
                int i = -1;
                if (slot != null && !index.TryGetValue(slot, out i))
                {
                    i = table.Count;
                    table.Add(slot);
                    index[slot] = i;
                }
                info.AddValue("i", i);
            }

            public DbSlot Read(SerializationInfo info)
            {
                int i = info.GetInt32("i");
                return i < 0 ? null : map(table[i]);
            }
        }

        internal static DBObject Copy(DBObject obj)
        {
            return CopyAll(new List<DBObject> { obj }, s => s)[0];
        }

        // Deep copies of the objects (outside any database); the ids they hold are passed through map.
        internal static DBObject[] CopyAll(List<DBObject> objects, Func<DbSlot, DbSlot> map)
        {
            BinaryFormatter formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Clone, new CloneContext(map)));
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, objects.ToArray());
                stream.Position = 0;
                return (DBObject[])formatter.Deserialize(stream);
            }
        }
    }

    // The ObjectIds an object refers to, found by reflection over its fields (ownership links left out).
    internal static partial class DbReferences
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> holdsIds = new Dictionary<Type, bool>();
        private static readonly HashSet<string> ownershipFields = new HashSet<string>
        {
            "DBObject.ownerId", "DBObject.extensionDictionary", "SymbolTable.records",
            "BlockTableRecord.entities", "DBDictionary.values",
        };

        internal static List<ObjectId> Of(object obj)
        {
            List<ObjectId> result = new List<ObjectId>();
            Walk(obj, result, new HashSet<object>(ReferenceEqualityComparer.Instance), true);
            return result;
        }

        private static void Walk(object value, List<ObjectId> result, HashSet<object> seen, bool top)
        {
            if (value == null)
            {
                return;
            }
            if (value is ObjectId)
            {
                ObjectId id = (ObjectId)value;
                if (!id.IsNull)
                {
                    result.Add(id);
                }
                return;
            }
            Type type = value.GetType();
            if (!HoldsIds(type) || (!type.IsValueType && !seen.Add(value)) || (!top && value is DBObject))
            {
                return;
            }
            if (value is TypedValue)
            {
                Walk(((TypedValue)value).Value, result, seen, false);
                return;
            }
            IEnumerable items = value as IEnumerable;
            if (items != null && !(value is DBObject))
            {
                foreach (object item in items)
                {
                    Walk(item, result, seen, false);
                }
                return;
            }
            foreach (FieldInfo field in Fields(type))
            {
                Walk(field.GetValue(value), result, seen, false);
            }
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                FieldInfo[] fields;
                if (fieldCache.TryGetValue(type, out fields))
                {
                    return fields;
                }
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsNotSerialized && !ownershipFields.Contains(t.Name + "." + f.Name) && HoldsIds(f.FieldType))
                        {
                            list.Add(f);
                        }
                    }
                }
                fields = list.ToArray();
                fieldCache[type] = fields;
                return fields;
            }
        }

        // Whether a value of this (declared) type can hold an ObjectId somewhere inside.
        private static bool HoldsIds(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type.IsPointer)
            {
                return false;
            }
            if (type == typeof(ObjectId) || type == typeof(object) || type.IsInterface || type.IsAbstract || type == typeof(TypedValue))
            {
                return true;
            }
            lock (holdsIds)
            {
                bool result;
                if (holdsIds.TryGetValue(type, out result))
                {
                    return result;
                }
                holdsIds[type] = false;
                if (type.IsArray)
                {
                    result = HoldsIds(type.GetElementType());
                }
                else if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
                {
                    foreach (Type arg in type.GetGenericArguments())
                    {
                        result |= HoldsIds(arg);
                    }
                }
                else if (!type.IsSealed && !type.IsValueType)
                {
                    result = true;
                }
                else
                {
                    for (Type t = type; t != null && t != typeof(object) && !result; t = t.BaseType)
                    {
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (!f.IsNotSerialized && HoldsIds(f.FieldType))
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                }
                holdsIds[type] = result;
                return result;
            }
        }

        private sealed partial class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
