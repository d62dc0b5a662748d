/*
 * Holds two commands. One prints the tool's command list. The other selects every model-space
 * block reference that shares the picked block's name and makes them the implied selection.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using User_Functions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CB_Tool
{
    public class Commands
    {
        // CBB: banner of the Crisbag tool and its commands
        public void cmdHello()
        {
            User_Handler.WriteLine("Crisbag Tool");
            User_Handler.WriteLine("CBC   : continue a Crisbag element after the selected one");
            User_Handler.WriteLine("CBP   : place a Crisbag element before the selected one");
            User_Handler.WriteLine("CBS   : select every Crisbag element of the same kind");
            User_Handler.WriteLine("CPLEN : sum the center line length of Crisbag elements");
        }

        // CBS: select every model-space block with the picked element's effective name
        public void cmdCbs()
        {
            // A failed pick and a null id both end with the same message.
            if (!User_Handler.TryGetEntity("Please select Crisbag element : ", typeof(BlockReference), out ObjectId picked) || picked == ObjectId.Null)
            {
                User_Handler.WriteLine("Invalid Selection.");
                return;
            }

            string name = Block_Handler.GetBlockName(picked, true);
            List<ObjectId> found = new List<ObjectId>();
            foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
            {
                // Names are compared with ==, so matching is ordinal and case-sensitive. The
                // picked block is also found here when it sits in model space.
                if (Block_Handler.GetBlockName(id, true) == name)
                {
                    found.Add(id);
                }
            }

            // The found references become the implied (pickfirst) selection, which a following
            // command can use as its current selection.
            Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(found.ToArray());
            User_Handler.WriteLine($"{found.Count} {name} element(s) selected.");
        }
    }
}
