/*
 * Reads and writes a single attribute of a block reference by tag. Writes check the tag first, so
 * they only replace values of tags the block already has and never add a new tag.
 */
using System;
using System.Collections.Generic;
using Acad_Tool;
using Autodesk.AutoCAD.DatabaseServices;

namespace Block_Functions
{
    public static class Attribute_Handler
    {
        /// <summary>
        /// The success flag from TrySetAttribute is dropped, so a missing tag or a non-block id
        /// goes unnoticed.
        /// </summary>
        public static void SetAttribute(ObjectId id, string tag, string value)
        {
            TrySetAttribute(id, tag, value);
        }

        public static bool TrySetAttribute(ObjectId id, string tag, string value)
        {
            if (!TryGetAttribute(id, tag, out _))
            {
                return false;
            }
            Dictionary<string, string> attDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            attDict.Add(tag.Trim(), value);
            Bravito_Attribute.OverWriteAttDict(id, attDict);
            return true;
        }

        public static bool TryGetAttribute(ObjectId id, string tag, out string value)
        {
            value = null;
            if (id.IsNull || id.ObjectClass.DxfName != "INSERT")
            {
                return false;
            }
            value = Block_Handler.GetAttribute(id, tag);
            // Null is the only miss; an empty value still counts as present.
            return value != null;
        }
    }
}
