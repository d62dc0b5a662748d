/*
 * Colours every model-space block reference by its value of one attribute. Each distinct value
 * gets its own ACI index, and the value-to-index legend is printed as values are first seen.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using Layer_Functions;
using User_Functions;

namespace Color_By_Attribute
{
    public class Commands
    {
        // ATTCOLOR: colour model-space blocks by the distinct values of an attribute (as BESDCOLOR)
        public void cmd_attcolor()
        {
            if (!User_Handler.TryGetString("\nInput the attribute tag for coloring : ", out string tag)) return;

            Database db = HostApplicationServices.WorkingDatabase;
            // Opening an entity for write fails when its layer is locked, so all layers are
            // unlocked before the loop.
            Layer_Handler.UnlockAllLayers(db);

            Dictionary<string, short> colors = new Dictionary<string, short>();
            short nextIndex = 1;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
                {
                    BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    // References to external-reference definitions keep their colour.
                    if (btr.IsFromExternalReference) continue;

                    if (!Attribute_Handler.TryGetAttribute(id, tag, out string value))
                    {
                        br.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                        continue;
                    }

                    // Values are trimmed and lower-cased, so " A1" and "a1" share one colour.
                    string key = value.Trim().ToLower();
                    if (!colors.ContainsKey(key))
                    {
                        colors.Add(key, nextIndex);
                        User_Handler.WriteLine($"{key} : {nextIndex}");
                        // Indexes step by 2: 1, 3, 5 up to 255, then 257 % 256 wraps back to 1, so
                        // the 129th distinct value reuses the first colour.
                        nextIndex = (short)((nextIndex + 2) % 256);
                    }
                    br.Color = Color.FromColorIndex(ColorMethod.ByAci, colors[key]);
                }
                tr.Commit();
            }
        }
    }
}
