// Stand-in for AutoCAD's managed API (not Autodesk's code): SelectionSet, SelectedObject, SelectionFilter, selection text input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public partial class SelectedObject
    {
        public SelectedObject(ObjectId id)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public partial class SelectionSet : IEnumerable
    {
        private readonly List<SelectedObject> items;

        private SelectionSet(IEnumerable<ObjectId> ids)
        {
            items = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public static SelectionSet FromObjectIds(ObjectId[] ids)
        {
            return new SelectionSet(ids);
        }

        public int Count => items.Count;

        public ObjectId[] GetObjectIds()
        {
            return items.Select(i => i.ObjectId).ToArray();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public sealed partial class SelectionFilter
    {
        private readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value)
        {
            values = value;
        }

        public TypedValue[] GetFilter()
        {
            return values;
        }
    }

    public partial class SelectionTextInputEventArgs : EventArgs
    {
        internal readonly List<ObjectId> Added = new List<ObjectId>();

        internal SelectionTextInputEventArgs(string input)
        {
            Input = input;
        }

        public string Input { get; }

        public void AddObjects(ObjectId[] ids)
        {
            Added.AddRange(ids);
        }
    }
}
