/*
 * Copies one attribute's value into another attribute on each selected block. It asks for both
 * tags first and then for the selection.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using User_Functions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Attribute_Transfer
{
    public class Commands
    {
        // ATF: copy the source attribute's value into the target attribute of each selected block
        public void cmdAttf()
        {
            if (!User_Handler.TryGetString("\nInput the source attribute tag : ", out string source)) return;
            if (!User_Handler.TryGetString("\nInput the target attribute tag : ", out string target)) return;
            if (!User_Input_Handler.select_block_references(Application.DocumentManager.MdiActiveDocument.Editor,
                "\nSelect the blocks : ", out List<ObjectId> ids)) return;

            int count = 0;
            foreach (ObjectId id in ids)
            {
                // A block counts only if it has both tags, because TrySetAttribute never creates
                // the target. An empty source value is still copied, since only a null read fails.
                if (Attribute_Handler.TryGetAttribute(id, source, out string value)
                    && Attribute_Handler.TrySetAttribute(id, target, value))
                {
                    count++;
                }
            }

            User_Handler.WriteLine($"{count} attribute(s) transferred.");
        }
    }
}
