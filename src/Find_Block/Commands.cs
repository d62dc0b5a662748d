using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using Entity_Functions;
using Layer_Functions;
using User_Functions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Find_Block
{
    public class Commands
    {
        // FB: model-space references whose effective name matches a pattern
        public void cmdFB()
        {
            FindReferences("\nInput the block name pattern : ", id => Block_Handler.GetBlockName(id, true));
        }

        // LF: model-space references whose layer matches a pattern
        public void cmdLF()
        {
            FindReferences("\nInput the layer name pattern : ", id => Layer_Handler.GetLayer(id.Database, id));
        }

        /// <summary>
        /// The pattern is a case-insensitive .NET regular expression matched anywhere in the name
        /// unless anchored: "CONV" matches "BELT_CONV_2". An invalid pattern is reported and
        /// nothing is selected. Matches replace the implied selection and are highlighted.
        /// </summary>
        private void FindReferences(string message, Func<ObjectId, string> nameOf)
        {
            if (!User_Handler.TryGetString(message, out string pattern))
            {
                return;
            }

            Regex filter;
            try
            {
                filter = new Regex(pattern, RegexOptions.IgnoreCase);
            }
            catch (ArgumentException e)
            {
                User_Handler.WriteLine("Invalid pattern : " + e.Message);
                return;
            }

            List<ObjectId> found = new List<ObjectId>();
            foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
            {
                if (filter.IsMatch(nameOf(id)))
                {
                    found.Add(id);
                }
            }

            Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(found.ToArray());
            Entity_Handler.HightlightEntity(found.ToArray());
            User_Handler.WriteLine($"{found.Count} block(s) found.");
        }
    }
}
