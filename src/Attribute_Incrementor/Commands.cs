using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using Entity_Functions;
using Settings = Acad_Tool.Properties.Settings;
using USR = User_Functions.User_Handler;

namespace Attribute_Incrementor
{
    public class Commands
    {
        /// <summary>
        /// Saves the tag in upper case together with the increment. If either prompt is cancelled
        /// or empty, nothing is saved.
        /// </summary>
        public void cmdPlusNSetting()
        {
            if (!USR.TryGetString("\nPlease input the attribute tag : ", out string tag) || string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            if (!USR.TryGetInt("\nPlease input the increment : ", out int? increment, Settings.Default.plusn_increment) || !increment.HasValue)
            {
                return;
            }

            Settings.Default.plusn_tag = tag.Trim().ToUpper();
            Settings.Default.plusn_increment = increment.Value;
            Settings.Default.Save();
            USR.WriteLine($"PLUSN : tag {Settings.Default.plusn_tag}, increment {increment.Value}");
        }

        /// <summary>
        /// Adds the stored increment to the last run of digits in each selected block's attribute
        /// and keeps the zero padding. For example "A-009" with increment 2 becomes "A-011". Blocks
        /// without the tag or without digits are skipped and not counted.
        /// </summary>
        public void cmdPlusN()
        {
            if (!TryGetTag(out string tag))
            {
                return;
            }

            if (!USR.TrySelectEntities("\nPlease select blocks to increment : ", out ObjectId[] ids) || ids == null)
            {
                return;
            }

            // Only non-digits may follow the match, so "P12-3X" yields "3".
            Regex lastNumber = new Regex(@"\d+(?=\D*$)");
            int count = 0;
            foreach (ObjectId id in ids)
            {
                if (!Attribute_Handler.TryGetAttribute(id, tag, out string value))
                {
                    continue;
                }

                Match match = lastNumber.Match(value);
                if (!match.Success)
                {
                    continue;
                }

                long number = long.Parse(match.Value) + Settings.Default.plusn_increment;
                // The "D" format pads to the original width but never truncates, so "99" plus 1
                // gives "100".
                string newValue = value.Substring(0, match.Index) + number.ToString("D" + match.Length) + value.Substring(match.Index + match.Length);
                Attribute_Handler.SetAttribute(id, tag, newValue);
                count++;
            }

            USR.WriteLine($"{count} block(s) updated.");
        }

        /// <summary>
        /// Values must match exactly, including case. The blocks found become the implied selection
        /// and are highlighted.
        /// </summary>
        public void cmdPlusNFind()
        {
            if (!TryGetTag(out string tag))
            {
                return;
            }

            if (!USR.TryGetString($"\nPlease input the {tag} value to find : ", out string wanted) || wanted == null)
            {
                return;
            }

            List<ObjectId> found = new List<ObjectId>();
            foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
            {
                if (Attribute_Handler.TryGetAttribute(id, tag, out string value) && value == wanted)
                {
                    found.Add(id);
                }
            }

            Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(found.ToArray());
            Entity_Handler.HightlightEntity(found.ToArray());
            USR.WriteLine($"{found.Count} block(s) found.");
        }

        /// <summary>
        /// The tag is empty until PLUSNSETTING has been run.
        /// </summary>
        private static bool TryGetTag(out string tag)
        {
            tag = Settings.Default.plusn_tag;
            if (string.IsNullOrEmpty(tag))
            {
                USR.WriteLine("No attribute tag set, run PLUSNSETTING first.");
                return false;
            }

            return true;
        }
    }
}
