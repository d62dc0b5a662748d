/*
 * Manages markers placed at set distances along straight conveyor block references. The distances
 * live in the block's PECCOUNT attribute as comma-separated integers; try_get_pec_list parses and
 * sorts them, and pec_sync removes duplicates, keeps only values shorter than the conveyor, stores
 * the result in a "PEC" xrecord and calls pec_remodel. pec_remodel erases the old markers from the
 * block definition and adds copies of the construct_pec_entity geometry at each distance, counting
 * negative values back from the conveyor end. is_pec_changed compares the attribute with the
 * stored xrecord so callers can tell whether a sync is still needed, and the prompt helpers
 * collect a distance or a selection from the user.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace Acad_Tool
{
    public class pec
    {
        /// <summary>
        /// Layer that holds the marker geometry; pec_remodel finds old markers to erase by
        /// comparing entity layers against this name.
        /// </summary>
        public static string pec_layer = "TELROLOR_BLK_DET_PEC";
        public static string construct_pec_name(string name, int distance)
        {
            int d = Math.Abs(distance);
            string l_name = null;
            
            return l_name;
        }

        /// <summary>
        /// Builds one marker at the local origin: a 1200-long line across the conveyor at elevation
        /// 40 with a radius 10 circle at each end. These are templates that are only copied and
        /// never added to the database.
        /// </summary>
        public static Entity[] construct_pec_entity(Database db)
        {
            string layerName = Layer_Functions.Layer_Handler.GetLayer(db, pec_layer);
            Polyline polyline = new Polyline(2);
            polyline.AddVertexAt(0, new Point2d(0, -600), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(0, 600), 0, 0, 0);
            polyline.Elevation = 40.0;
            polyline.Layer = layerName;

            int radius = 10;
            // The circle normal is the Y axis, so each circle stands in the vertical XZ plane at
            // the line's end.
            Circle circ_1 = new Circle(new Point3d(0,-600,40.0),new Vector3d(0,1,0),radius);
            Circle circ_2 = new Circle(new Point3d(0, 600, 40.0), new Vector3d(0, 1, 0), radius);

            circ_1.Layer = layerName;
            circ_2.Layer = layerName;

            return new Entity[] { polyline, circ_1, circ_2 };
        }

        /// <summary>
        /// Returns true when the attribute holds distances that differ from what the "PEC" xrecord
        /// stores, or when the attribute is filled but no xrecord exists yet; a blank attribute
        /// always yields false.
        /// </summary>
        public static bool is_pec_changed(ObjectId id)
        {
            if (id.ObjectClass.DxfName != "INSERT") return false;
            string att_value;
            if (!Block_Functions.Attribute_Handler.TryGetAttribute(id, "PECCOUNT",out att_value) || string.IsNullOrWhiteSpace(att_value)) return false;
            ResultBuffer buffer = Xrecord_Functions.Xrecord_Handler.GetXrecord(id, "PEC");
            if (buffer == null) return true;
            TypedValue[] arr = buffer.AsArray();
            object val = arr[0].Value;
            string tempString = val.ToString();
            List<int> pec_list;
            // The attribute is rewritten in the same format pec_sync stores: already sorted by
            // try_get_pec_list, deduplicated and filtered by length, e.g. "300,100,100,9000" on a
            // 5000 conveyor becomes "100,300". When parsing fails, the raw attribute text is
            // compared instead.
            if (try_get_pec_list(id, out pec_list)) att_value = string.Join(",", pec_list.Distinct().Where(d => validate_pec_dist(id, d))); // as pec_sync stores it
            // The comparison ignores case and surrounding whitespace.
            return (tempString.Trim().ToUpper() != att_value.Trim().ToUpper()); // if is the same return false
        }

        /// <summary>
        /// Returns false if the attribute cannot be parsed, or if any distinct distance was dropped
        /// as out of range; the filtered list is still written in that second case.
        /// </summary>
        public static bool pec_sync(ObjectId id)
        {
            List<int> input_list = new List<int>();
            if (!try_get_pec_list(id, out input_list)) {
                return false;
            }

            // Duplicates are removed before counting, so repeated values never make the result
            // false.
            input_list = input_list.Distinct().ToList();
            List<int> pec_list = new List<int>();
            foreach (int i in input_list)
            {
                if (validate_pec_dist(id,i))
                {
                    pec_list.Add(i);
                }
            }
            pec_list.Sort();
            string pec_value = string.Join(",", pec_list);

            pec_xrecord_attach(id, pec_value);

            return (pec_list.Count == input_list.Count);
        }

        /// <summary>
        /// Writes the distances as a single text value under the "PEC" key and then redraws the
        /// markers; only block references are accepted.
        /// </summary>
        public static bool pec_xrecord_attach(ObjectId id, string pec_value)
        {
            if (id.ObjectClass.DxfName != "INSERT") return false; 
            ResultBuffer buffer = new ResultBuffer(new TypedValue((int)DxfCode.Text, pec_value));
            Xrecord_Functions.Xrecord_Handler.SetXrecord(id, "PEC", buffer);
            pec_remodel(id, pec_value);
            return true;
        }

        /// <summary>
        /// The markers are added to the block definition, not to the reference, so every reference
        /// of the same definition shows them.
        /// </summary>
        public static void pec_remodel(ObjectId id, string pec_value)
        {
            Database db = id.Database;
            Autodesk.AutoCAD.EditorInput.Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            bravitoInfo info = bravitoInfo.getBravitoInfo(id);
            // Only straight conveyors readable by bravitoInfo are redrawn; other blocks get a
            // message and are left unchanged.
            if (info == null) { editor.WriteMessage("\nnon bravito block is not supported for pec modelling"); return; }
            if (info.BravitoType != Bravito_T.ConveyorModelStraight) { editor.WriteMessage("\nnon straight conveyor is not supported for pec modelling"); return; }
            double conv_length = info.Length;

            List<int> pec_list;
            if (string.IsNullOrWhiteSpace(pec_value)) {pec_list = new List<int>();}
            else { pec_list = new List<int>(pec_value.Split(',').Select(s => int.Parse(s))); }
            // Values whose size is not strictly below the conveyor length are ignored.
            List<int> dist_list = pec_list.FindAll(d => Math.Abs(d) < conv_length);
            // Negative distances are measured back from the conveyor end, e.g. with length 5000,
            // -1000 gives 4000 and 1000 stays 1000.
            IEnumerable<double> eval_dist_list = dist_list.Select(d => (d + conv_length) % conv_length);

            using (Transaction tr = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                BlockReference refer = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                BlockTableRecord btr = tr.GetObject(refer.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // All entities on the marker layer are erased first, so running the remodel again
                // replaces the markers instead of stacking them.
                foreach (ObjectId subID in btr)
                {
                    Entity ent = tr.GetObject(subID, OpenMode.ForRead) as Entity;
                    if (ent.Layer == pec_layer)
                    {
                        ent.UpgradeOpen();
                        ent.Erase();
                    }
                }
                Entity[] pec_entities = construct_pec_entity(db);
                btr.UpgradeOpen();
                foreach (double i in eval_dist_list)
                {
                    Matrix3d mat = Matrix3d.Displacement(new Vector3d(i, 0, 0));
                    // Each distance gets its own transformed copies, so the template entities stay
                    // at the origin and can be reused for every position.
                    IEnumerable<Entity> l_entities = pec_entities.Select(e => e.GetTransformedCopy(mat));
                    foreach (Entity ent in l_entities)
                    {
                        btr.AppendEntity(ent);
                        tr.AddNewlyCreatedDBObject(ent, true);
                    }
                }
                // The templates were never added to the database, so they are disposed here rather
                // than owned by the transaction.
                foreach (Entity ent in pec_entities)
                {
                    ent.Dispose();
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Blank or whitespace-only text counts as valid and means no distances.
        /// </summary>
        private static bool validate_pec_string(string info_string)
        {
            // Accepts comma-separated integers with optional minus signs and spaces after numbers
            // or commas, e.g. "100, -200,300"; a leading space or a decimal point fails.
            Regex inputRegex = new Regex(@"(^$)|(^(-?\d+\s*)(,\s*-?\d+)*$)");
            if (string.IsNullOrWhiteSpace(info_string)) {
                return true; 
            }
            else if (inputRegex.IsMatch(info_string)) {
                return true; 
            }
            {
                return false;
            }
        }

        private static bool validate_pec_block_ref(ObjectId id,out string  att_value)
        {
            att_value = null;
            if (id.ObjectClass.DxfName != "INSERT") return false;
            if (!Block_Functions.Attribute_Handler.TryGetAttribute(id, "PECCOUNT", out att_value)) return false;
            return validate_pec_string(att_value);
        }

        /// <summary>
        /// On success the list is sorted ascending; an empty attribute succeeds with an empty list,
        /// while a block without the attribute or with text failing the pattern returns false.
        /// </summary>
        public static bool try_get_pec_list(ObjectId id,out List<int> pec_list)
        {
            pec_list = new List<int>();
            string info_string = "";
            if (!validate_pec_block_ref(id, out info_string)) { 
                return false; 
            }
            if (string.IsNullOrEmpty(info_string.Trim())) {
                return true; 
            }
            string[] pec_str_list = info_string.Split(',');
            try
            {
                // Any parse failure, such as a value outside the int range, is caught and reported
                // as false.
                List<int> int_pec_list = new List<int>(pec_str_list.Select(p => int.Parse(p)));
                int_pec_list.Sort();
                pec_list = int_pec_list;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks for a nonzero integer; negative values are allowed because pec_remodel reads them
        /// as distances from the conveyor end.
        /// </summary>
        public static bool try_get_user_distance(out int pec_dist)
        {
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptIntegerOptions pio_dist = new PromptIntegerOptions("Please input the distance of pec in integer : ");
            pio_dist.AllowArbitraryInput = false;
            pio_dist.AllowNegative = true;
            pio_dist.AllowNone = false;
            pio_dist.AllowZero = false;
            PromptIntegerResult pir = editor.GetInteger(pio_dist);
            // pec_dist is set to 0 first so it has a value when the prompt is cancelled.
            pec_dist = 0;
            if (pir.Status != PromptStatus.OK) { return false; }
            pec_dist = pir.Value;
            return true;
        }

        /// <summary>
        /// The selection has no filter, so any entity type can be returned; ids is null when the
        /// user cancels.
        /// </summary>
        public static bool try_get_user_selection(out ObjectId[] ids)
        {
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "Please select the conveyors to update : ";
            PromptSelectionResult psr = editor.GetSelection(pso);
            ids = null;
            if (psr.Status != PromptStatus.OK) { return false; }
            ids = psr.Value.GetObjectIds();
            return true;
        }

        public static bool validate_pec_dist(ObjectId conv_id, int dist)
        {

            bravitoInfo info = bravitoInfo.getBravitoInfo(conv_id);
            if (info == null) { return false; }
            double conv_length = info.Length;
            // The bound is strict: with length 5000, both 5000 and -5000 are rejected, while 4999
            // and -4999 pass.
            if (Math.Abs(dist) < info.Length)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Gathers points in insertion order and hands them back as an array.
    /// </summary>
    public class Point3D_Collector
    {
        private List<Point3d> pts = new List<Point3d>();
        /// <summary>
        /// Returns the point it was given so the call can be used inline where the point is also
        /// needed.
        /// </summary>
        public Point3d Add(Point3d pt) { pts.Add(pt); return pt; }
        public Point3d[] toArray() { return pts.ToArray(); }
    }
}
