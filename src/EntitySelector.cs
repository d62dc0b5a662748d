/*
 * Decides whether a model-space object is a block reference whose named attribute equals a wanted
 * value; it serves as the predicate for colorEntityByIndex.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using User_Functions;
using System;

namespace Acad_Tool
{
    public class EntitySelector
    {
        public string attribute { get; set; }
        public string value { get; set; }

        public EntitySelector()
        {
            this.attribute = "";
            this.value = "";
        }

        public bool selectByAttribute(ObjectId id, Transaction tr)
        {
            // Objects that are not inserts are rejected from their class alone, before any object
            // is opened.
            if (id.ObjectClass.DxfName != "INSERT") return false;
            BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            if (br == null) return false;
            try
            {
                string value = Block_Handler.GetAttribute(id, this.attribute);
                // Surrounding whitespace and letter case are ignored, so " Pump " matches "pump";
                // a failed lookup gives false.
                return (value.Trim().ToLower().Equals(this.value.Trim().ToLower()));
            }
            catch(Exception e)
            {
                string message = e.Message;
                return false;
                
            }
            
        }
    }
}
