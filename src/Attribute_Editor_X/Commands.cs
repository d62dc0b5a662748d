/*
 * Edits a picked block's attributes at the command line with one prompt per tag. It then writes
 * the answers back and refreshes a reference description from two of the values.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Acad_Tool;
using User_Functions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Attribute_Editor_X
{
    public class Commands
    {
        // ATT: the command-line form of ATE
        public void cmd_attx()
        {
            if (!User_Handler.TryGetEntity("\nSelect a block : ", typeof(BlockReference), out ObjectId id)) return;

            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Dictionary<string, string> attDict = Bravito_Attribute.GetAttDict(id);
            // Prompts follow the order of Bravito_Attribute.getListOfAttributes(), and tags from
            // that list that the block lacks are skipped. attDict can be changed inside the loop
            // because the loop runs over the list, not over the dictionary.
            foreach (Bravito_Attribute attribute in Bravito_Attribute.getListOfAttributes())
            {
                string tag = attribute;
                if (!attDict.TryGetValue(tag, out string current)) continue;

                PromptStringOptions options = new PromptStringOptions($"\n{tag} : ");
                options.AllowSpaces = true;
                options.DefaultValue = current;
                options.UseDefaultValue = true;
                PromptResult result = ed.GetString(options);
                // Any result other than OK, such as Escape, leaves the command before
                // OverWriteAttDict runs, so none of the answers given so far is written.
                if (result.Status != PromptStatus.OK) return;

                attDict[tag] = result.StringResult;
            }

            Bravito_Attribute.OverWriteAttDict(id, attDict);
            attDict.TryGetValue(Bravito_Attribute.Area_Function, out string areaFunction);
            attDict.TryGetValue(Bravito_Attribute.Area_Function_Index, out string areaFunctionIndex);
            Bravito_Attribute.updateRefDesc(id, areaFunction, areaFunctionIndex, false);
        }
    }
}
