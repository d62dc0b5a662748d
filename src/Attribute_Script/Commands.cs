/*
 * Runs one typed script line against a selection of block references. The compiler knows only the
 * SET verb, and the processor applies each compiled clause to the selected blocks.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Compiler_Functions;
using Scripting_Framework;
using User_Functions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Attribute_Script
{
    public class Commands
    {
        // ATTSCRIPT: run one script line (SET <TAG> <value>) on the selected blocks
        public void CmdAttributeScript()
        {
            if (!User_Input_Handler.select_block_references(Application.DocumentManager.MdiActiveDocument.Editor,
                "\nSelect the blocks : ", out List<ObjectId> ids)) return;
            if (!User_Handler.TryGetString("\nInput the script (SET <TAG> <value>) : ", out string script)) return;

            ClauseCompiler compiler = new ClauseCompiler();
            compiler.AddClause("SET", null);
            AttributeScriptProcessor processor = new AttributeScriptProcessor(ids);

            // The count is printed only when ExecuteScript reports success. Each block adds at
            // most one to the count per SET clause.
            if (ScriptingFramework.ExecuteScript(compiler, processor, script))
            {
                User_Handler.WriteLine($"{processor.Count} attribute(s) set.");
            }
        }
    }
}
