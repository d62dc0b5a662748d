// Stand-in for AutoCAD's managed API (not Autodesk's code): ObjectId, Handle and the database's object slots.
using System;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // One entry of a database's object table: the handle and the live object it stands for.
    internal sealed partial class DbSlot
    {
        internal DbSlot(Database database, long handle)
        {
            Database = database;
            Handle = handle;
        }

        internal Database Database { get; }

        internal long Handle { get; }

        internal DBObject Object { get; set; }

        internal bool Erased { get; set; }

        internal bool IsErased => Erased || Object == null;
    }

    // How ObjectIds are written and read by a serialisation pass (file save/load, deep clone).
    internal interface IIdSerializationContext
    {
        void Write(SerializationInfo info, DbSlot slot);

        DbSlot Read(SerializationInfo info);
    }

    [Serializable]
    public partial struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>, ISerializable
    {
        internal readonly DbSlot Slot;

        internal ObjectId(DbSlot slot)
        {
            Slot = slot;
        }

        private ObjectId(SerializationInfo info, StreamingContext context)
        {
            IIdSerializationContext ctx = context.Context as IIdSerializationContext;
            Slot = ctx == null ? null : ctx.Read(info);
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            IIdSerializationContext ctx = context.Context as IIdSerializationContext;
            if (ctx != null)
            {
                ctx.Write(info, Slot);
            }
        }

        public static ObjectId Null => default(ObjectId);

        public bool IsNull => Slot == null;

        public bool IsErased => Slot != null && Slot.IsErased;

        public Database Database => Slot?.Database;

        public Handle Handle => new Handle(Slot == null ? 0 : Slot.Handle);

        /// <summary>
        /// OldId here is the record's handle value; in AutoCAD it is a session-specific number for
        /// the object, not its handle, so CompareTo and ToString below order and print by handle
        /// only in this stub.
        /// </summary>
        public long OldId => Slot == null ? 0 : Slot.Handle;

        public RXClass ObjectClass => Slot?.Object == null ? null : RXClass.GetClass(Slot.Object.GetType());

        internal DBObject DBObject => Slot?.Object;

        public bool Equals(ObjectId other)
        {
            return Slot == other.Slot;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId && Equals((ObjectId)obj);
        }

        public override int GetHashCode()
        {
            return Slot == null ? 0 : Slot.Handle.GetHashCode() ^ Slot.Database.GetHashCode();
        }

        public int CompareTo(ObjectId other)
        {
            return OldId.CompareTo(other.OldId);
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.Slot == b.Slot;
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return a.Slot != b.Slot;
        }

        public override string ToString()
        {
            return "(" + OldId + ")";
        }
    }

    [Serializable]
    public partial struct Handle : IEquatable<Handle>
    {
        private readonly long value;

        public Handle(long value)
        {
            this.value = value;
        }

        public long Value => value;

        public bool Equals(Handle other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is Handle && Equals((Handle)obj);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return value.ToString("X");
        }
    }
}
