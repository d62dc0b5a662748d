// Stand-in for AutoCAD's managed API (not Autodesk's code): ObjectIdCollection and DBObjectCollection.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public partial class ObjectIdCollection : DisposableWrapper, IList, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> items = new List<ObjectId>();

        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(ObjectId[] ids)
        {
            items.AddRange(ids);
        }

        public int Count => items.Count;

        public ObjectId this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        object IList.this[int index]
        {
            get => items[index];
            set => items[index] = (ObjectId)value;
        }

        public bool IsFixedSize => false;

        public bool IsReadOnly => false;

        public bool IsSynchronized => false;

        public object SyncRoot => items;

        public int Add(ObjectId value)
        {
            items.Add(value);
            return items.Count - 1;
        }

        int IList.Add(object value)
        {
            return Add((ObjectId)value);
        }

        public void Clear()
        {
            items.Clear();
        }

        public bool Contains(ObjectId value)
        {
            return items.Contains(value);
        }

        bool IList.Contains(object value)
        {
            return value is ObjectId && Contains((ObjectId)value);
        }

        public int IndexOf(ObjectId value)
        {
            return items.IndexOf(value);
        }

        int IList.IndexOf(object value)
        {
            return value is ObjectId ? IndexOf((ObjectId)value) : -1;
        }

        public void Insert(int index, ObjectId value)
        {
            items.Insert(index, value);
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (ObjectId)value);
        }

        public void Remove(ObjectId value)
        {
            items.Remove(value);
        }

        void IList.Remove(object value)
        {
            if (value is ObjectId)
            {
                Remove((ObjectId)value);
            }
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public List<ObjectId>.Enumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator<ObjectId> IEnumerable<ObjectId>.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public partial class DBObjectCollection : DisposableWrapper, IList, IEnumerable<DBObject>
    {
        private readonly List<DBObject> items = new List<DBObject>();

        public int Count => items.Count;

        public DBObject this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        object IList.this[int index]
        {
            get => items[index];
            set => items[index] = (DBObject)value;
        }

        public bool IsFixedSize => false;

        public bool IsReadOnly => false;

        public bool IsSynchronized => false;

        public object SyncRoot => items;

        public int Add(DBObject value)
        {
            items.Add(value);
            return items.Count - 1;
        }

        int IList.Add(object value)
        {
            return Add((DBObject)value);
        }

        public void Clear()
        {
            items.Clear();
        }

        public bool Contains(DBObject value)
        {
            return items.Contains(value);
        }

        bool IList.Contains(object value)
        {
            return Contains(value as DBObject);
        }

        public int IndexOf(DBObject value)
        {
            return items.IndexOf(value);
        }

        int IList.IndexOf(object value)
        {
            return IndexOf(value as DBObject);
        }

        public void Insert(int index, DBObject value)
        {
            items.Insert(index, value);
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (DBObject)value);
        }

        public void Remove(DBObject value)
        {
            items.Remove(value);
        }

        void IList.Remove(object value)
        {
            Remove(value as DBObject);
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public List<DBObject>.Enumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator<DBObject> IEnumerable<DBObject>.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
