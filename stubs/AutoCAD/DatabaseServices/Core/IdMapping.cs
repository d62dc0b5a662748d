// Stand-in for AutoCAD's managed API (not Autodesk's code): IdMapping, IdPair and DuplicateRecordCloning.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DuplicateRecordCloning
    {
        NotApplicable = 0,
        Ignore = 1,
        Replace = 2,
        XrefMangleName = 3,
        MangleName = 4,
        MustBeUnique = 5,
    }

    public partial struct IdPair
    {
        /// <summary>
        /// The isOwnerTranslated argument is ignored and this stub keeps no value for it, unlike
        /// AutoCAD's IdPair, which exposes it as IsOwnerXlated.
        /// </summary>
        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerTranslated)
        {
            Key = key;
            Value = value;
            IsCloned = isCloned;
            IsPrimary = isPrimary;
        }

        public ObjectId Key { get; set; }

        public ObjectId Value { get; set; }

        public bool IsCloned { get; set; }

        public bool IsPrimary { get; set; }
    }

    public sealed partial class IdMapping : DisposableWrapper, IEnumerable<IdPair>
    {
        private readonly List<IdPair> pairs = new List<IdPair>();
        private readonly Dictionary<ObjectId, int> index = new Dictionary<ObjectId, int>();

        public void Add(IdPair pair)
        {
            int i;
            if (index.TryGetValue(pair.Key, out i))
            {
                pairs[i] = pair;
                return;
            }
            index[pair.Key] = pairs.Count;
            pairs.Add(pair);
        }

        public IEnumerator<IdPair> GetEnumerator()
        {
            return pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
