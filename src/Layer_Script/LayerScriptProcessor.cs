/*
 * Carries out one compiled layer-script clause on one database.
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Compiler_Functions;
using Layer_Functions;
using Scripting_Framework;

namespace Layer_Script
{
    // SHOW LAYER <regex>: thaw and turn on; HIDE LAYER <regex>: freeze
    public class LayerScriptProcessor : IClauseProcessor
    {
        /// <summary>
        /// The clause argument becomes a case-insensitive regular expression on layer names; an
        /// invalid pattern throws, which ScriptingFramework catches and reports, and any verb other
        /// than SHOW or HIDE does nothing.
        /// </summary>
        public void Process(Database db, Clause clause)
        {
            Regex filter = new Regex(clause.Argument, RegexOptions.IgnoreCase);

            if (clause.Verb == "SHOW")
            {
                Layer_Handler.ThawLayers(db, filter);
            }
            else if (clause.Verb == "HIDE")
            {
                Layer_Handler.FreezeLayers(db, filter);
            }
        }
    }
}
