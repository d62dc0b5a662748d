/*
 * Wraps editor prompts for the active document in Try methods. Each one first sets its out value
 * to null or ObjectId.Null, returns false when the prompt status is not OK (cancel, or an Enter
 * that gives no value), and otherwise fills the value and returns true. `TrySelectXREF` builds on
 * `TryGetEntity` and also reads the picked block's definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace User_Functions
{
    public static class User_Handler
    {
        /// <summary>
        /// Read on every use, so prompts always go to whichever document is active at the time.
        /// </summary>
        private static Editor Ed
        {
            get { return Application.DocumentManager.MdiActiveDocument.Editor; }
        }

        public static void WriteLine(string message)
        {
            // The leading newline starts each message on a fresh command-line row.
            Ed.WriteMessage("\n{0}", message);
        }

        public static bool TrySelectEntities(string message, out ObjectId[] ids)
        {
            ids = null;
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = message;
            PromptSelectionResult psr = Ed.GetSelection(pso);
            if (psr.Status != PromptStatus.OK)
            {
                return false;
            }
            ids = psr.Value.GetObjectIds();
            return true;
        }

        public static bool TryGetEntity(string message, Type type, out ObjectId id)
        {
            id = ObjectId.Null;
            PromptEntityOptions peo = new PromptEntityOptions(message);
            // AutoCAD requires the reject message to be set before `AddAllowedClass`. It is shown
            // when the user picks an entity of another type.
            peo.SetRejectMessage("\nInvalid object type.");
            // Passing true demands an exact class match, so classes derived from `type` are
            // rejected as well.
            peo.AddAllowedClass(type, true);
            PromptEntityResult per = Ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
            {
                return false;
            }
            id = per.ObjectId;
            return true;
        }

        public static bool TryGetDouble(string message, out double? value)
        {
            value = null;
            PromptDoubleResult pdr = Ed.GetDouble(new PromptDoubleOptions(message));
            if (pdr.Status != PromptStatus.OK)
            {
                return false;
            }
            value = pdr.Value;
            return true;
        }

        public static bool TryGetInt(string message, out int? value, int? defaultValue = null)
        {
            value = null;
            PromptIntegerOptions pio = new PromptIntegerOptions(message);
            // With a default set, pressing Enter returns that value with status OK.
            if (defaultValue.HasValue)
            {
                pio.DefaultValue = defaultValue.Value;
                pio.UseDefaultValue = true;
            }
            PromptIntegerResult pir = Ed.GetInteger(pio);
            if (pir.Status != PromptStatus.OK)
            {
                return false;
            }
            value = pir.Value;
            return true;
        }

        public static bool TryGetString(string message, out string value)
        {
            value = null;
            PromptStringOptions pso = new PromptStringOptions(message);
            // Lets the answer contain spaces; Enter ends the input instead.
            pso.AllowSpaces = true;
            PromptResult pr = Ed.GetString(pso);
            if (pr.Status != PromptStatus.OK)
            {
                return false;
            }
            value = pr.StringResult;
            return true;
        }

        public static bool TryGetPoint(string message, out Point3d? point)
        {
            point = null;
            PromptPointOptions ppo = new PromptPointOptions(message);
            // With `AllowNone`, pressing Enter gives status None, which this method reports as
            // false, the same as a cancel.
            ppo.AllowNone = true;
            PromptPointResult ppr = Ed.GetPoint(ppo);
            if (ppr.Status != PromptStatus.OK)
            {
                return false;
            }
            point = ppr.Value;
            return true;
        }

        public static bool TryGetKeywords(string message, HashSet<string> options, string defaultValue, out string value)
        {
            value = null;
            // Builds a prompt such as "Mode [Add/Remove] " from the set's own enumeration order.
            PromptStringOptions pso = new PromptStringOptions(message + "[" + string.Join("/", options) + "] ");
            if (defaultValue != null)
            {
                pso.DefaultValue = defaultValue;
                pso.UseDefaultValue = true;
            }
            PromptResult pr = Ed.GetString(pso);
            if (pr.Status != PromptStatus.OK)
            {
                return false;
            }
            string typed = pr.StringResult.Trim();
            // Matches case-insensitively and returns the set's own spelling. For example, "add"
            // yields "Add". Text that matches no option gives false even though the prompt itself
            // succeeded.
            value = options.FirstOrDefault(o => string.Equals(o, typed, StringComparison.OrdinalIgnoreCase));
            return value != null;
        }

        public static bool TrySelectXREF(string message, out ObjectId id)
        {
            // The out id keeps the picked block reference even when the method then returns false
            // because the block is not an xref.
            if (!TryGetEntity(message, typeof(BlockReference), out id))
            {
                return false;
            }
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                tr.Commit();
                // True only when the reference's block definition comes from an external
                // reference.
                return btr.IsFromExternalReference;
            }
        }
    }
}
