/*
 * Shows the editor's open-file prompt on the active document and hands back the chosen path.
 */
using System.IO;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace File_Functions
{
    public static class File_Handler
    {
        // the editor's file prompt; false on cancel or a missing file
        public static bool try_select_a_file(ref string filePath)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            PromptFileNameResult result = ed.GetFileNameForOpen(new PromptOpenFileOptions("\nSelect a file : "));
            // A cancelled prompt or a path that does not exist returns false and leaves the
            // caller's filePath unchanged.
            if (result.Status != PromptStatus.OK || !File.Exists(result.StringResult))
            {
                return false;
            }

            filePath = result.StringResult;
            return true;
        }
    }
}
