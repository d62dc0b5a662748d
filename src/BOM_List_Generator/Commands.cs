/*
 * Produces two reports from model-space block references. cmd_extract writes one CSV line per
 * reference: its handle, block name and layer, then each attribute as TAG=value, with every cell
 * passed through Escape. cmd_generate counts references per block name and places the totals as
 * MText in the current space. The CSV has no header line, and row length varies with each block's
 * attribute count.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using User_Functions;

namespace BOM_List_Generator
{
    public class Commands
    {
        // CPEXTRACT: one CSV row per model-space block reference
        public void cmd_extract()
        {
            if (!User_Handler.TryGetString("Please input the CSV file path : ", out string path) || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            List<string> rows = new List<string>();
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
                {
                    // Ids that do not open as a BlockReference are skipped rather than failing the
                    // export.
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null)
                    {
                        continue;
                    }

                    List<string> cells = new List<string> { br.Handle.ToString(), Block_Handler.GetBlockName(id, true), br.Layer };
                    foreach (ObjectId attId in br.AttributeCollection)
                    {
                        AttributeReference att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (att != null)
                        {
                            cells.Add(att.Tag + "=" + att.TextString);
                        }
                    }

                    rows.Add(string.Join(",", cells.Select(Escape)));
                }

                tr.Commit();
            }

            // The file is written after the transaction has ended. Any exception from the trimmed
            // path or the write is reported, and the success message is skipped.
            try
            {
                File.WriteAllLines(path.Trim(), rows);
            }
            catch (System.Exception ex)
            {
                User_Handler.WriteLine("Unable to write " + path + " : " + ex.Message);
                return;
            }

            User_Handler.WriteLine($"{rows.Count} block(s) extracted to {path.Trim()}");
        }

        // CPGENERATE: references counted per effective name, placed as MText
        public void cmd_generate()
        {
            // The SortedDictionary keeps the listing sorted by name. TryGetValue yields 0 for a
            // new name, so three references of A and one of B give A : 3 and B : 1.
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
            foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
            {
                string name = Block_Handler.GetBlockName(id, true);
                counts.TryGetValue(name, out int n);
                counts[name] = n + 1;
            }

            if (counts.Count == 0)
            {
                User_Handler.WriteLine("No block reference in model space.");
                return;
            }

            if (!User_Handler.TryGetPoint("Please select the position of the bill of materials : ", out Point3d? point) || !point.HasValue)
            {
                return;
            }

            List<string> lines = new List<string> { "BILL OF MATERIALS" };
            lines.AddRange(counts.Select(pair => pair.Key + " : " + pair.Value));

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The MText goes into the current space, which may be a layout, even though the
                // counts come from model space.
                BlockTableRecord space = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                MText text = new MText();
                text.SetDatabaseDefaults(db);
                text.Location = point.Value;
                // \P is the MText paragraph break, so the title and each count sit on their own
                // line.
                text.Contents = string.Join("\\P", lines);
                space.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                tr.Commit();
            }

            User_Handler.WriteLine($"{counts.Count} block type(s) listed.");
        }

        private static string Escape(string cell)
        {
            // Only cells containing a comma, a double quote or a newline are quoted, and inner
            // quotes are doubled: a"b becomes "a""b".
            if (cell.IndexOfAny(new[] { ',', '"', '\n' }) < 0)
            {
                return cell;
            }

            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        }
    }
}
