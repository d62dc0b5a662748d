// Stand-in for AutoCAD's managed API (not Autodesk's code): DBDictionary, DBDictionaryEntry and Xrecord.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public ObjectId Value { get; }
    }

    [Serializable]
    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<string> keys = new List<string>();
        private readonly List<ObjectId> values = new List<ObjectId>();

        public bool Contains(string searchKey)
        {
            return IndexOf(searchKey) >= 0;
        }

        public bool Contains(ObjectId id)
        {
            return !id.IsErased && values.Contains(id);
        }

        public ObjectId GetAt(string entryName)
        {
            int i = IndexOf(entryName);
            if (i < 0)
            {
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            }
            return values[i];
        }

        public string NameAt(ObjectId id)
        {
            int i = values.IndexOf(id);
            if (i < 0 || id.IsErased)
            {
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            }
            return keys[i];
        }

        // Adds (or replaces, erasing the old entry) an object under a key; a new object joins the database.
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (newValue == null)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectPointer);
            }
            if (Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            if (string.IsNullOrEmpty(searchKey))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidKey);
            }
            newValue.OwnerId = ObjectId;
            ObjectId id = newValue.ObjectId.IsNull ? Database.AddDBObject(newValue) : newValue.ObjectId;
            int i = IndexOf(searchKey);
            if (i >= 0)
            {
                if (values[i] != id)
                {
                    values[i].DBObject?.Erase();
                }
                keys.RemoveAt(i);
                values.RemoveAt(i);
            }
            RemoveStale(searchKey);
            keys.Add(searchKey);
            values.Add(id);
            return id;
        }

        // Puts an object that already names this dictionary its owner under a key (no erase of others).
        internal void Adopt(string key, ObjectId id)
        {
            if (values.Contains(id))
            {
                return;
            }
            string name = key;
            for (int n = 1; IndexOf(name) >= 0; n++)
            {
                name = key + "_" + n;
            }
            RemoveStale(name);
            keys.Add(name);
            values.Add(id);
        }

        private void RemoveStale(string key)
        {
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                if (values[i].IsErased && string.Equals(keys[i], key, StringComparison.OrdinalIgnoreCase))
                {
                    keys.RemoveAt(i);
                    values.RemoveAt(i);
                }
            }
        }

        private int IndexOf(string key)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                if (!values[i].IsErased && string.Equals(keys[i], key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            for (int i = 0; i < keys.Count; i++)
            {
                if (!values[i].IsErased)
                {
                    yield return new DBDictionaryEntry(keys[i], values[i]);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public partial class Xrecord : DBObject
    {
        private ResultBuffer data;

        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data.AsArray());
            set => data = value == null ? null : new ResultBuffer(value.AsArray());
        }
    }
}
