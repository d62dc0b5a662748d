using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Acad_Tool;
using Acad_Tool.Properties;
using Block_Functions;
using User_Functions;

namespace Auto_Indexer
{
    public class Commands
    {
        /// <summary>
        /// Tolerance, in drawing units, for treating one conveyor's CP2 as touching another's CP4.
        /// </summary>
        private const double ConnectDistance = 80;

        // AUTOINDEX: rapid-index every conveyor line from its first conveyor
        public void cmd_autoindex()
        {
            int jump = Settings.Default.rindex_jump;
            // The stored jump is offered as the default only when it is positive. A cancelled or
            // non-positive entry ends the command.
            if (!User_Handler.TryGetInt("\nNumbers to Jump : ", out int? step, jump > 0 ? jump : null) || !(step > 0)) return;

            List<ObjectId> conveyors = new List<ObjectId>();
            List<Point3d> cp4s = new List<Point3d>();
            List<Point3d> cp2s = new List<Point3d>();
            foreach (ObjectId id in Block_Handler.GetBlocksInModelSpace())
            {
                if (Bravito_Attribute.GetCP4(id, out Point3d cp4) && Bravito_Attribute.GetCP2(id, out Point3d cp2))
                {
                    conveyors.Add(id);
                    cp4s.Add(cp4);
                    cp2s.Add(cp2);
                }
            }

            int lines = 0;
            for (int i = 0; i < conveyors.Count; i++)
            {
                // A conveyor whose CP4 lies within ConnectDistance of another's CP2 is fed by it
                // and is not a line start. Only unfed conveyors start indexing. This compares
                // every pair of model-space conveyors.
                bool fed = Enumerable.Range(0, conveyors.Count)
                    .Any(j => j != i && cp2s[j].DistanceTo(cp4s[i]) < ConnectDistance);
                if (fed) continue;

                Bravito_Attribute.RapidIndexing(conveyors[i], step.Value);
                lines++;
            }

            User_Handler.WriteLine($"{lines} conveyor line(s) indexed.");
        }
    }
}
