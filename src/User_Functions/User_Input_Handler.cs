/*
 * Asks the user to select objects. A DXF filter on the start code INSERT means only block
 * references can be selected. Their ids are returned as a list, which stays empty, not null, when
 * the prompt is cancelled.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace User_Functions
{
    public static class User_Input_Handler
    {
        public static bool select_block_references(Editor ed, string message, out List<ObjectId> ids)
        {
            ids = new List<ObjectId>();
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = message;
            SelectionFilter filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") });
            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            if (psr.Status != PromptStatus.OK)
            {
                return false;
            }
            ids = psr.Value.GetObjectIds().ToList();
            return true;
        }
    }
}
