/*
 * Works out where supports go under a conveyor and builds AutoCAD block definitions for them from
 * standard part drawings. initialize_conveyor must run first: it parses the selected object and
 * stores its database and transform matrix, and every later step reads that shared state.
 * calculate_support_points spaces points along the conveyor in its local frame, lowers them by a
 * type-dependent drop, and pairs each with its height above a given level.
 * build_support_definition turns each height into a block definition, using an existing definition
 * with the same composed name when one is found. place_support_references then inserts those
 * blocks at each point through a supplied transform, while helper methods load part drawings, add
 * mirrored solids and correct heights for the conveyor's inclination.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using User_Functions;
using Matrix_Functions;
using Xrecord_Functions;
using Block_Functions;
using Entity_Functions;
using Math_Functions;
using OldLib;

using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using System.IO;

namespace Acad_Tool
{
    public class SupportBuilder
    {
        /// <summary>
        /// Folder where add_block_reference looks for each part, as "&lt;part name&gt;.dwg"; a part
        /// missing here makes its builder return false.
        /// </summary>
        private const string std_dir = @"C:\ProgramData\Autodesk\ApplicationPlugins\TELVOTRO_Acad_Tool.bundle\Contents\Resources\Supports\STD";
        
        /// <summary>
        /// Set by initialize_conveyor; turns local support points into world elevations and is
        /// passed to the straight builders, whose block names and tilt come from its X axis.
        /// </summary>
        public Matrix3d con_matrix = Matrix3d.Identity;
        /// <summary>
        /// Parsed conveyor data (kind flags, type, width, length, drive position) that every
        /// calculation and builder reads, so it must come from a successful initialize_conveyor
        /// call.
        /// </summary>
        private BB_Parser bravitoParser = new BB_Parser();
        /// <summary>
        /// Holds the id only after a successful parse; initialize_conveyor resets it to Null first.
        /// </summary>
        private ObjectId con_id = ObjectId.Null;

        /// <summary>
        /// Set from the selected object's database; the private builders use this property, while
        /// build_support_definition's own db parameter only opens the transaction.
        /// </summary>
        public Database db { get; set; }

        /// <summary>
        /// Returns false when parsing fails; in that case con_id is Null, but db and con_matrix
        /// keep whatever values they had before.
        /// </summary>
        public bool initialize_conveyor(ObjectId id)
        {
           
            con_id = ObjectId.Null;
            if (!bravitoParser.parseBB(id)) return false;
            con_id = id;
            db = id.Database;
            con_matrix = Matrix_Functions.Matrix_Handler.GetTransMatrix(id);
            return true;
        }

        /// <summary>
        /// Returns local-frame points (after the drop) mapped to their whole-unit height above
        /// level, or null when no point was produced; two equal points would make the dictionary
        /// Add throw.
        /// </summary>
        public Dictionary<Point3d, int> calculate_support_points(int level)
        {
            var result = new List<Point3d>();
            var ret_result = new Dictionary<Point3d, int>();

            if (bravitoParser.isCurve)
            {
                // A curved conveyor gets a single support at its local origin.
                result.Add(new Point3d());
            }
            else if (!bravitoParser.isNoseOver)
            {
                // Distance kept clear of each conveyor end: 300 for types above 100, 350
                // otherwise.
                int head = (bravitoParser.conType > 100) ? 300 : 350;
                // Length is rounded to whole units, e.g. 7000.4 becomes 7000.
                int l = (int)Math.Round(bravitoParser.conLength);

                if (bravitoParser.conType < 12)
                {
                    // Types below 12 get one run over the whole length; e.g. l = 7000, head 350
                    // gives 6300 to split, 3 gaps of 2100, so supports at X 350, 2450, 4550 and
                    // 6650.
                    result = calculate_mid_pts(new Point3d(), new Point3d(l, 0,0), head, head, 3000, true, true);
                }
                else
                {
                    // Other types get two runs: origin to the drive, then from the drive's far end
                    // to the conveyor end.
                    result = calculate_mid_pts(new Point3d(), bravitoParser.driveInsertionPoint, head, head, 3000, true, true);

                    // Far end of the drive: its insertion point moved driveLength along local X.
                    var v1 = bravitoParser.driveInsertionPoint + new Vector3d(bravitoParser.driveLength, 0, 0);
                    var v2 = new Point3d(l, 0, 0);
                    // The first support after the drive (passed as place_start) is only placed
                    // when the gap to the end exceeds 1200; e.g. drive ends at 3800 on a 5000
                    // conveyor, gap 1200, no support there.
                    bool place_end = (v1.DistanceTo(v2) > 1200);
                    var part2 = calculate_mid_pts(v1, v2, head, head, 3000, place_end, true);
                    result.AddRange(part2);
                }

            }
            else if (bravitoParser.isNoseOver)
            {
                int head = (bravitoParser.conType > 100) ? 300 : 350;
                // Indexes six points read as three runs, [0]-[1], [2]-[3] and [4]-[5]; the ends
                // that meet between runs keep 150 clear instead of head.
                List<Point3d> nose_over_segs = get_nose_over_segs();
                // The end of the first run gets a support only when that run is longer than 850.
                result = calculate_mid_pts(nose_over_segs[0], nose_over_segs[1], head, 150, 3000, true, nose_over_segs[0].DistanceTo(nose_over_segs[1]) > 850);
                // The second run gets its start support only above 300 length and its end support
                // only above 1000.
                var r2 = calculate_mid_pts(nose_over_segs[2], nose_over_segs[3], 150, head, 3000, nose_over_segs[2].DistanceTo(nose_over_segs[3]) > 300,
                    nose_over_segs[2].DistanceTo(nose_over_segs[3]) > 1000);
                // The third run's start support needs both a gap over 500 from the second run and
                // a run length over 850.
                bool flag = (nose_over_segs[3].DistanceTo(nose_over_segs[4]) > 500) && (nose_over_segs[4].DistanceTo(nose_over_segs[5]) > 850);
                var r3 = calculate_mid_pts(nose_over_segs[4], nose_over_segs[5], head, head, 3000, flag, true);
                result.AddRange(r2);
                result.AddRange(r3);
            }

            // Empty when every run was shorter than 250 or its flags placed nothing; the user is
            // told the type is not configured and callers must handle null.
            if(result.Count == 0)
            {
                User_Handler.WriteLine(string.Format("T{0} is not configured, please contact developer", bravitoParser.conType));
                return null;
            }
            // The drop is applied before elevations are taken, so heights are measured from the
            // lowered points.
            apply_localized_drop(result);
            foreach (var r in result)
            {
                // Elevation is taken in world space through con_matrix, but the key stays the
                // local point.
                ret_result.Add(r, calculate_wcs_elevation_diff(r, level));
            }
            return ret_result;
        }

        /// <summary>
        /// Uses one transaction for all points; each point's height picks a builder. Points outside
        /// every range only print a message, and a builder's false result is ignored, so such
        /// points get no entry. Any exception prints its message and returns null without
        /// committing.
        /// </summary>
        public Dictionary<Point3d, ObjectId> build_support_definition(Database db, Dictionary<Point3d, int> pt_heights)
        {
            var dictionary_return = new Dictionary<Point3d, ObjectId>();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                try
                {
                    foreach (var pt in pt_heights.Keys)
                    {
                        if (bravitoParser.isStraight)
                        {
                            // Straight ranges: above 3000 rejected, 270..3000 standard, 150..269
                            // low, 15..149 lower still, -499..14 hanger, -500 and below rejected;
                            // e.g. height 200 builds a low support.
                            if (pt_heights[pt] > 3000)
                            {
                                User_Handler.WriteLine("Invalid position for support");
                            }
                            else if (pt_heights[pt] >= 270)
                            {
                                build_std_support(pt, dictionary_return, pt_heights, con_matrix);
                            }
                            else if (pt_heights[pt] >= 150)
                            {
                                build_low_support(pt, dictionary_return, pt_heights, con_matrix);
                            }
                            else if (pt_heights[pt] >= 15)
                            {
                                build_low_low_support(pt, dictionary_return, pt_heights, con_matrix);
                            }
                            else if (pt_heights[pt] > -500)
                            {
                                build_std_support_hanger(pt, dictionary_return, pt_heights, con_matrix);
                            }
                            else
                            {
                                User_Handler.WriteLine("Invalid position for support");
                            }
                        }
                        else if (bravitoParser.isCurve)
                        {
                            // Curve ranges: above 2000 rejected, 101..2000 standard, 11..100 low,
                            // -499..10 hanger, -500 and below rejected.
                            if (pt_heights[pt] > 2000)
                            {
                                User_Handler.WriteLine("Invalid position for support");
                            }
                            else if (pt_heights[pt] > 100)
                            {
                                build_std_curve_support(pt, dictionary_return, pt_heights);
                            }
                            else if (pt_heights[pt] > 10)
                            {
                                build_low_curve_support(pt, dictionary_return, pt_heights);
                            }
                            else if (pt_heights[pt] > -500)
                            {
                                build_std_curve_support_hanger(pt, dictionary_return, pt_heights);
                            }
                            else
                            {
                                User_Handler.WriteLine("Invalid position for support");
                            }
                        }
                        else if (bravitoParser.isNoseOver)
                        {
                        }
                    }
                    // Committed only after every point has been handled.
                    trans.Commit();
                }
                catch (Exception e)
                {
                    User_Handler.WriteLine(e.Message);
                    return null;
                }
            }
            return dictionary_return;
        }

        /// <summary>
        /// For each point, the displacement moves the block origin to the local point;
        /// PostMultiplyBy makes the product transformation × displacement, so the shift is applied
        /// first and the supplied transform then carries it into place. Nose-over conveyors get no
        /// insertions.
        /// </summary>
        public void place_support_references(Dictionary<Point3d, ObjectId> sups,Matrix3d transformation)
        {
            foreach (var pt in sups.Keys)
            {
                var displacement = Matrix3d.Displacement(pt.GetAsVector());
                if (bravitoParser.isNoseOver)
                {
                }
                else
                    Block_Functions.Block_Handler.InsertBlockReference(sups[pt], transformation.PostMultiplyBy(displacement));
            }
        }

        /// <summary>
        /// building standard height support bracket with following height:
        /// <br/> 270 and above
        /// </summary>
        /// <param name="p">The support position</param>
        /// <param name="tr_ids">container of transformation info</param>
        /// <param name="pt_heights">container of height info</param>
        /// <returns><c>true</c> the function executed successfully; <c>false</c>the function crashed.</returns>
        private bool build_std_support(Point3d p, Dictionary<Point3d, ObjectId> tr_ids, Dictionary<Point3d, int> pt_heights, Matrix3d rot_matrix)
        {
            ObjectId obj;
            // The name encodes width, inclination in degrees to one decimal and height, so
            // supports matching all three share one definition, e.g. W600, 5.7 degrees, height
            // 800.
            var block_def_name = string.Format("SUP_STD_W{0}_R{1}_H{2}", bravitoParser.conWidth, calculate_inclination(rot_matrix, true), pt_heights[p]);
            // When a definition of that name is found its id is used and nothing is built.
            if (OldLib.Block_Handler.search_block_definition(db, block_def_name, out obj))
            {
                tr_ids.Add(p, obj);
                return true;
            }

            // Half the width left over from 1000, used as the sideways offset; width 600 gives
            // 200, and integer division turns 601 into 199.
            int segment = (1000 - bravitoParser.conWidth) / 2;
            List<Entity> ents = new List<Entity>();

            // pillow block
            if (!add_block_reference(db, "SUP_STD_ROTATE_BRACKET", ents, 2, 
                pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0))))
            {
                return false;
            };

            // rotation
            var insert_point = new Point3d(0, 0, -25);
            var world_y = new Vector3d(0, 1, 0);
            double rotation_radian = calculate_inclination(rot_matrix, false);
            var final_rot_matrix = Matrix3d.Rotation(rotation_radian, world_y, insert_point);
            // other block references
            var trans = Matrix3d.Identity;
            trans = Matrix3d.Displacement(new Vector3d(0, segment, 0));
            if(!add_block_reference(db, "SUP_STD_EYE_SOCKET", ents, 2, trans, final_rot_matrix))
            {
                return false;
            }

            trans = Matrix3d.Displacement(new Vector3d(0, segment, 0));
            if(!add_block_reference(db, "SUP_STD_VIBRATION_PAD", ents, 2, trans, final_rot_matrix))
            {
                return false;
            }

            trans = Matrix3d.Displacement(new Vector3d(0, segment, 0));
            if(!add_block_reference(db, "SUP_STD_CONNECTOR", ents, 2, trans, final_rot_matrix))
            {
                return false;
            }

        
            // Post length is the height less 118 (its top face sits at Z -118) and less a further
            // 50.
            var total_height = pt_heights[p] - 118 - 50;
            int w = 80;
            int h = 50;
            // Top face of the post: an 80 by 50 rectangle starting at X -40 and Y -512.5 shifted
            // by segment.
            Point3d top_edge1 = new Point3d(-40, -512.5 + segment, -118);
            Point3d top_edge2 = top_edge1.Add(new Vector3d(w, 0, 0));
            Point3d top_edge3 = top_edge2.Add(new Vector3d(0, -h, 0));
            Point3d top_edge4 = top_edge3.Add(new Vector3d(-w, 0, 0));
            Point3d[] edges = { top_edge1, top_edge2, top_edge3, top_edge4 };
            // The post is lengthened by the rotation compensation so it still reaches the foot
            // plate once tilted.
            if(!add_box(total_height + get_rotation_compensation(insert_point.Z, rotation_radian), edges, ents, 2, post_trans: final_rot_matrix))
            {
                return false;
            }

            // Foot plate sits at the support height below the origin, also corrected for the tilt.
            trans = Matrix3d.Displacement(new Vector3d(0, segment, -pt_heights[p] - get_rotation_compensation(insert_point.Z, rotation_radian)));
            if(!add_block_reference(db, "SUP_STD_FOOT_PLATE", ents, 2, trans, final_rot_matrix))
            {
                return false;
            }

            // Tall supports get a single, unmirrored brace 505 above the foot; from 1500 up a
            // second brace sits at Z -210. The result is not checked, so a missing brace drawing
            // does not stop the build.
            if (pt_heights[p] >= 600)
            {
                trans = Matrix3d.Displacement(new Vector3d(0, 0, -pt_heights[p] + 505));
                add_block_reference(db, string.Format("SUP_STD_BRACE_W{0}", bravitoParser.conWidth), ents, 0, trans, final_rot_matrix);
            }

            if (pt_heights[p] >= 1500)
            {
                trans = Matrix3d.Displacement(new Vector3d(0, 0, -210));
                add_block_reference(db, string.Format("SUP_STD_BRACE_W{0}", bravitoParser.conWidth), ents, 0, trans, final_rot_matrix);
            }

            // All collected entities become one block definition in millimetres, keyed back to the
            // support point.
            obj = Block_Functions.Block_Handler.CreateBlockTableRecord(db, block_def_name, ents.ToArray(), Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters);
            tr_ids.Add(p, obj);
            return true;
        }

        /// <summary>
        /// building standard height support brackets, with following heights: 
        /// <br/> -500 - 15
        /// </summary>
        /// <param name="p">The support position</param>
        /// <param name="tr_ids">container of transformation info</param>
        /// <param name="pt_heights">container of height info</param>
        /// <returns><c>true</c> the function executed successfully; <c>false</c>the function crashed.</returns>
        private bool build_std_support_hanger(Point3d p, Dictionary<Point3d, ObjectId> tr_ids, Dictionary<Point3d, int> pt_heights, Matrix3d rot_matrix)
        {
            // search for definition transaction
            ObjectId obj;
            // Hangers share the composed-name reuse step of the standing supports.
            var block_def_name = string.Format("SUP_STDL_W{0}_R{1}_H{2}", bravitoParser.conWidth, calculate_inclination(rot_matrix, true), pt_heights[p]);
            if (OldLib.Block_Handler.search_block_definition(db, block_def_name, out obj))
            {
                tr_ids.Add(p, obj);
                return true;
            }

            int segment = (1000 - bravitoParser.conWidth) / 2;
            List<Entity> ents = new List<Entity>();

            // pillow block
            if (!add_block_reference(db, "SUP_STD_ROTATE_BRACKET", ents, 2,
                pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0))))
            {
                return false;
            }

            // rotation
            var insert_point = new Point3d(0, 0, -25);
            var world_y = new Vector3d(0, 1, 0);
            double rotation_radian = calculate_inclination(rot_matrix, false);
            var final_rot_matrix = Matrix3d.Rotation(rotation_radian, world_y, insert_point);
            var trans = Matrix3d.Identity;

            if (!add_block_reference(db, "SUP_STD_EYE_SOCKET", ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0)), post_trans: final_rot_matrix))
            {
                return false;
            }
            if (!add_block_reference(db, "SUP_STD_VIBRATION_PAD", ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0)), post_trans: final_rot_matrix))
            {
                return false;
            }
            if (!add_block_reference(db, string.Format("SUP_STDL_BRACE_W{0}", bravitoParser.conWidth), ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0)), post_trans: final_rot_matrix))
            {
                return false;
            }

            // Rod top offset: tilt compensation plus 165.
            var d = get_rotation_compensation(insert_point.Z, rotation_radian) + 165;
            // Rod axis sits 603 beyond the negative segment offset in Y, starting at Z -d.
            var c = new Point3d(0, -segment - 603, -d);
            var normal = new Vector3d(0, 0, 1);
            // Rod of radius 8 runs up along +Z for -height + d; e.g. height -200 with no tilt
            // gives d 165 and a rod from Z -165 to 200, mirrored to both sides.
            if (!add_cylinder(-pt_heights[p] + d, c, normal, 8, ents, 2, post_trans: final_rot_matrix))
            {
                return false;
            }
            
            obj = Block_Functions.Block_Handler.CreateBlockTableRecord(db, block_def_name, ents.ToArray(), Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters);
            tr_ids.Add(p, obj);
            return true;
        }

        /// <summary>
        /// building low height support brackets with following height:
        /// <br/> 150 - 270
        /// </summary>
        /// <param name="p">The support position</param>
        /// <param name="tr_ids">container of transformation info</param>
        /// <param name="pt_heights">container of height info</param>
        /// <returns><c>true</c> the function executed successfully; <c>false</c>the function crashed.</returns>
        private bool build_low_support(Point3d p, Dictionary<Point3d, ObjectId> tr_ids, Dictionary<Point3d, int> pt_heights, Matrix3d rot_matrix)
        {
            // search for definition transaction
            ObjectId obj;
            var block_def_name = string.Format("SUP_STDL_W{0}_R{1}_H{2}", bravitoParser.conWidth, calculate_inclination(rot_matrix, true), pt_heights[p]);
            if (OldLib.Block_Handler.search_block_definition(db, block_def_name, out obj))
            {
                tr_ids.Add(p, obj);
                return true;
            }

            int segment = (1000 - bravitoParser.conWidth) / 2;
            List<Entity> ents = new List<Entity>();

            // pillow block
            if (!add_block_reference(db, "SUP_STD_ROTATE_BRACKET", ents, 2,
                pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0))))
            {
                return false;
            }

            // rotation
            var insert_point = new Point3d(0, 0, -25);
            var world_y = new Vector3d(0, 1, 0);
            double rotation_radian = calculate_inclination(rot_matrix, false);
            var final_rot_matrix = Matrix3d.Rotation(rotation_radian, world_y, insert_point);
            var trans = Matrix3d.Identity;

            if (!add_block_reference(db, "SUP_STD_EYE_SOCKET", ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0)), post_trans: final_rot_matrix))
            {
                return false;
            }
            if (!add_block_reference(db, "SUP_STD_VIBRATION_PAD", ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0)), post_trans: final_rot_matrix))
            {
                return false;
            }

            // The low brace is added once, without mirroring or the sideways offset, and tilts
            // with the conveyor.
            if (!add_block_reference(db, string.Format("SUP_STDL_BRACE_W{0}",bravitoParser.conWidth), ents, 
                0, post_trans: final_rot_matrix))
            {
                return false;
            }

            // Foot plate sits at the support height below the origin, corrected for the tilt.
            trans = Matrix3d.Displacement(new Vector3d(0, segment, -pt_heights[p] - get_rotation_compensation(insert_point.Z, rotation_radian)));
            if (!add_block_reference(db, "SUP_STDL_FOOT_PLATE", ents, 2, trans, final_rot_matrix))
            {
                return false;
            }

            obj = Block_Functions.Block_Handler.CreateBlockTableRecord(db, block_def_name, ents.ToArray(), Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters);
            tr_ids.Add(p, obj);
            return true;
        }

        /// <summary>
        /// building low height support brackets with following height:
        /// <br/> 15 - 150
        /// </summary>
        /// <param name="p">The support position</param>
        /// <param name="tr_ids">container of transformation info</param>
        /// <param name="pt_heights">container of height info</param>
        /// <returns><c>true</c> the function executed successfully; <c>false</c>the function crashed.</returns>
        private bool build_low_low_support(Point3d p, Dictionary<Point3d, ObjectId> tr_ids, Dictionary<Point3d, int> pt_heights, Matrix3d rot_matrix)
        {
            // search for definition transaction
            ObjectId obj;
            var block_def_name = string.Format("SUP_STDLL_W{0}_R{1}_H{2}", bravitoParser.conWidth, calculate_inclination(rot_matrix, true), pt_heights[p]);
            if (OldLib.Block_Handler.search_block_definition(db, block_def_name, out obj))
            {
                tr_ids.Add(p, obj);
                return true;
            }

            int segment = (1000 - bravitoParser.conWidth) / 2;
            List<Entity> ents = new List<Entity>();

            // pillow block
            if (!add_block_reference(db, "SUP_STDLL_ROTATE_BRACKET", ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 0))))
            {
                return false;
            }

            // rotation
            var insert_point = new Point3d(0, 0, 115);
            var world_y = new Vector3d(0, 1, 0);
            double rotation_radian = calculate_inclination(rot_matrix, false);
            var final_rot_matrix = Matrix3d.Rotation(rotation_radian, world_y, insert_point);
            var trans = Matrix3d.Identity;

            // Effective height including the tilt correction; all lower parts are placed from it.
            var total_height = pt_heights[p] + get_rotation_compensation(insert_point.Z, rotation_radian);
            // Vibration pad sits 10 above the foot plate level.
            if (!add_block_reference(db, "SUP_STDLL_VIBRATION_PAD", ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, -total_height + 10)), post_trans: final_rot_matrix))
            {
                return false;
            }

            // Slider is placed 40 above the origin, independent of height.
            if (!add_block_reference(db, "SUP_STDLL_SLIDER", ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, 40)), post_trans: final_rot_matrix))
            {
                return false;
            }

            // Short post for effective heights up to 85; e.g. height 60 with no tilt picks
            // SUP_STDLL_POST_L.
            var post_str = (total_height <= 85) ? "SUP_STDLL_POST_L" : "SUP_STDLL_POST";
            if (!add_block_reference(db, post_str, ents, 2, pre_trans: Matrix3d.Displacement(new Vector3d(0, segment, -total_height + 50)), post_trans: final_rot_matrix))
            {
                return false;
            }

            trans = Matrix3d.Displacement(new Vector3d(0, segment, -total_height));
            if(!add_block_reference(db, "SUP_STDLL_FOOT_PLATE", ents, 2, trans, final_rot_matrix))
            {
                return false;
            }

            obj = Block_Functions.Block_Handler.CreateBlockTableRecord(db, block_def_name, ents.ToArray(), Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters);
            tr_ids.Add(p, obj);
            return true;
        }

        /// <summary>
        /// building standard height support brackets for curved conveyors. Curved support brackets should only pass through if:
        /// <br/> The given Height is less than 2000, and no lower than 100
        /// </summary>
        /// <param name="p">The support position</param>
        /// <param name="tr_ids">container of transformation info</param>
        /// <param name="pt_heights">container of height info</param>
        /// <returns><c>true</c> the function executed successfully; <c>false</c>the function crashed.</returns>
        private bool build_std_curve_support(Point3d p, Dictionary<Point3d, ObjectId> tr_ids, Dictionary<Point3d, int> pt_heights)
        {
            // search for definition transaction
            ObjectId obj;
            // The name holds only the width, so every curve support of one width maps to the same
            // name regardless of height.
            var block_def_name = string.Format("SUP_TS_STD_W{0}_R", bravitoParser.conWidth);
            if (OldLib.Block_Handler.search_block_definition(db, block_def_name, out obj))
            {
                tr_ids.Add(p, obj);
                return true;
            }

            List<Entity> ents = new List<Entity>();
            List<Entity> rot_part = new List<Entity>();
            List<Entity> base_part = new List<Entity>();
            List<Entity> mirrored_part = new List<Entity>();
            int segment = (1000 - bravitoParser.conWidth) / 2;
            
            // base
            var total_height = pt_heights[p] - 41;
            var w = 50;
            var h = 50;
            // Top face of a 50 by 50 column at X -25, Y -580 shifted by segment, Z -5.
            Point3d top_edge1 = new Point3d(-25, -580 + segment, -5);
            Point3d top_edge2 = top_edge1.Add(new Vector3d(w, 0, 0));
            Point3d top_edge3 = top_edge2.Add(new Vector3d(0, -h, 0));
            Point3d top_edge4 = top_edge3.Add(new Vector3d(-w, 0, 0));
            Point3d[] edges = { top_edge1, top_edge2, top_edge3, top_edge4 };
            // With zero inclination the compensation is 0; mode 0 keeps only the original solid.
            if(!add_box(total_height + get_rotation_compensation(0,0), edges, base_part, 0)){
                return false; //error add box
            }
            // Mode 1 keeps only the copy turned 180 degrees about Z.
            if(!add_box(total_height + get_rotation_compensation(0, 0), edges, mirrored_part, 1))
            {
                return false; // error add box
            }

            var result = new List<Entity>();

            result.AddRange(ents);

            var trans = Matrix3d.Identity;
          

            return true;
        }

        /// <summary>
        /// building standard height support hanger for curved conveyors. Curved support brackets should only pass through if:
        /// <br/> The given Height is no higher than 10, and higher than -500
        /// </summary>
        private bool build_std_curve_support_hanger(Point3d p, Dictionary<Point3d, ObjectId> tr_ids, Dictionary<Point3d, int> pt_heights)
        {
            return true;
        }

        private bool build_low_curve_support(Point3d p, Dictionary<Point3d, ObjectId> tr_ids, Dictionary<Point3d, int> pt_heights)
        {
            return true;
        }

        /// <summary>
        /// Splits a run into equal gaps of at most seg_length after keeping head clear at the start
        /// and tail at the end. Runs under 250 return nothing. When head plus tail reach the run
        /// length, divider is 0 or less and only the optional end supports are added.
        /// </summary>
        private List<Point3d> calculate_mid_pts(Point3d start, Point3d end, int head, int tail, int seg_length, bool place_start, bool place_end)
        {
            var result = new List<Point3d>();
            
            if (start.DistanceTo(end) < 250) return result;

            Vector3d normal = start.GetVectorTo(end).GetNormal();
            double total_length = start.DistanceTo(end) - head - tail;
            // Ceiling keeps each gap at or below seg_length; 6300 / 3000 rounds up to 3 gaps.
            int divider = (int)Math.Ceiling(total_length / seg_length);
            // Points between the two end supports: one fewer than the gaps.
            int seg_cnt = divider - 1;
            double support_dis = total_length / divider;

            // first support
            if (place_start)
            {
                result.Add(start + normal * head);
            }

            // intermediate supports
            for (int i = 1; i <= seg_cnt; i++)
            {
                result.Add(start + normal * head + normal * i * support_dis);
            }

            // last support
            if (place_end)
            {
                result.Add(end - normal * tail);
            }

            return result;
        }

        /// <summary>
        /// World Z of the local point minus level; the int cast truncates toward zero, so 812.7
        /// gives 812 and -3.5 gives -3.
        /// </summary>
        private int calculate_wcs_elevation_diff(Point3d pt, int level)
        {
            return (int)(pt.TransformBy(con_matrix).Z - level);
        }

        /// <summary>
        /// Lowers each point in place by a drop chosen from the conveyor kind and type, so later
        /// elevations measure from the support seat. Straight types 10, 102 and 110 write the last
        /// slot, so the list must not be empty for them.
        /// </summary>
        private void apply_localized_drop(List<Point3d> pts)
        {
            if (pts == null) return;
            var size = pts.Count;
            Matrix3d[] mats = new Matrix3d[size];
            array_fill(mats, Matrix3d.Identity);

            if (bravitoParser.isCurve)
            {
                double a = 0;
                array_fill(mats, Matrix3d.Displacement(new Vector3d(0, 0, a)));
            }
            else if (bravitoParser.isStraight)
            {
                if (bravitoParser.conType > 100)
                {
                    // Straight base drop: 110 for types above 100, 165 otherwise.
                    array_fill(mats, Matrix3d.Displacement(new Vector3d(0, 0, -110)));
                }
                else
                {
                    array_fill(mats, Matrix3d.Displacement(new Vector3d(0, 0, -165)));
                }

                var conTypes = new List<int>();
                conTypes.Add(2);
                conTypes.Add(3);
                conTypes.Add(4);
                conTypes.Add(5);

                // Types 2 to 5 replace the base drop for every point with 255.
                if (conTypes.Contains(bravitoParser.conType))
                {
                    array_fill(mats, Matrix3d.Displacement(new Vector3d(0, 0, -255)));
                }

                // Only the last point gets the deeper 240 drop for type 10, and 250 for types 102
                // and 110.
                if (bravitoParser.conType == 10)
                {
                    mats[size - 1] = Matrix3d.Displacement(new Vector3d(0, 0, -240));
                }

                if (bravitoParser.conType == 102 || bravitoParser.conType == 110)
                {
                    mats[size - 1] = Matrix3d.Displacement(new Vector3d(0, 0, -250));
                }
            }
            else if (bravitoParser.isNoseOver)
            {
                // Nose-over uses a below-100 test, so type 100 drops 110 here but 165 when
                // straight.
                int z = bravitoParser.conType < 100 ? -165 : -110;
                array_fill(mats, Matrix3d.Displacement(new Vector3d(0, 0, z)));
            }

            for (int i = 0; i < size; i++)
            {
                pts[i] = pts[i].TransformBy(mats[i]);
            }
        }

        /// <summary>
        /// Writes the same value into every slot of the array.
        /// </summary>
        private void array_fill<T>(T[] arr, T default_value)
        {
            for (int i = 0; i < arr.Count(); i++)
            {
                arr[i] = default_value;
            }
        }

        private ObjectId load_definition_from_file(string filename)
        {
            // Returns Null when the drawing file does not exist, otherwise the id of the loaded
            // definition.
            return (File.Exists(filename) == true) ? Block_Functions.Block_Handler.LoadBlockDefinition(new FileInfo(filename)) : ObjectId.Null;
        }

        /// <summary>
        /// Loads a part drawing and adds a reference at the origin to ents. pre_trans is applied
        /// first; mirror mode 0 keeps only that reference, 1 only a copy turned 180 degrees about
        /// Z, 2 both; post_trans then moves every kept entity. Returns false only when the drawing
        /// is missing.
        /// </summary>
        private bool add_block_reference(Autodesk.AutoCAD.DatabaseServices.Database db, string filename, List<Entity> ents, int mirror_mode,
            Matrix3d? pre_trans = null, Matrix3d? post_trans = null)
        {
            var e = new List<Entity>();
            filename = Path.Combine(std_dir, string.Format("{0}.dwg", filename));
            ObjectId block_def_id = load_definition_from_file(filename);

            if (block_def_id == ObjectId.Null) return false;

            BlockReference blockReference = new BlockReference(new Point3d(), block_def_id);
            blockReference.SetDatabaseDefaults(db);
            if (pre_trans.HasValue) blockReference.TransformBy(pre_trans.Value);

            if (mirror_mode % 2 == 0) e.Add(blockReference);

            if (mirror_mode >= 1)
            {
                var mirror_z =
                    Matrix3d.Rotation(Math.PI, new Vector3d(0, 0, 1), new Point3d()); // rotation on z axis by 180 degree
                // E.g. with a pre shift of Y +200 the copy lands at Y -200 with X reversed, giving
                // the other side of the conveyor.
                e.Add(blockReference.GetTransformedCopy(mirror_z));
            }

            if (post_trans.HasValue)
            {
                foreach (Entity elem in e)
                {
                    elem.TransformBy(post_trans.Value);
                }
            }

            ents.AddRange(e);
            return true;
        }

        /// <summary>
        /// Builds a cylinder on the circle and applies the same mirror modes and post transform as
        /// add_block_reference; returns false when no solid is created.
        /// </summary>
        private bool add_cylinder(int height, Point3d center, Vector3d normal, int radius, List<Entity> ents,
            int mirror_mode, Matrix3d? post_trans)
        {
            var e = new List<Entity>();
            Circle circle = new Circle(center, normal, radius);
            Solid3d solid_3d;
            Solid_Handler.TryCreateCylinder(circle, height, 0, out solid_3d);

            if (solid_3d == null) return false;

            if (mirror_mode % 2 == 0) e.Add(solid_3d);

            if (mirror_mode >= 1)
            {
                var mirror_z =
                    Matrix3d.Rotation(Math.PI, new Vector3d(0, 0, 1), new Point3d()); // rotation on z axis by 180 degree
                e.Add(solid_3d.GetTransformedCopy(mirror_z));
            }

            if (post_trans.HasValue)
            {
                foreach (var elem in e)
                {
                    elem.TransformBy(post_trans.Value);
                }
            }

            ents.AddRange(e);
            return true;
        }

        /// <summary>
        /// Extrudes the four-point profile by height, then applies the same mirror modes and
        /// optional post transform; returns false when no solid is created.
        /// </summary>
        private bool add_box(int height, Point3d[] pts, List<Entity> ents, int mirror_mode,
            Matrix3d? post_trans = null)
        {
            var e = new List<Entity>();
            var solid_3d = Solid_Handler.CreateSolidFromPoints(height, pts);

            if (solid_3d == null) return false;

            if (mirror_mode % 2 == 0) e.Add(solid_3d);

            if (mirror_mode >= 1)
            {
                var mirror_z =
                    Matrix3d.Rotation(Math.PI, new Vector3d(0, 0, 1), new Point3d()); // rotation on z axis by 180 degree
                e.Add(solid_3d.GetTransformedCopy(mirror_z));
            }

            if (post_trans.HasValue)
                foreach (var elem in e)
                {
                    elem.TransformBy(post_trans.Value);
                }

            ents.AddRange(e);
            return true;
        }

        /// <summary>
        /// Computes drop × 2·sin²(a/2), which equals drop × (1 − cos a), truncated to int; e.g.
        /// drop 115 at 0.2 rad gives 2.29, so 2, and drop -25 at 0.1 rad gives 0.
        /// </summary>
        private int get_rotation_compensation(double drop, double rotation_radian)
        {
            double abs = Math.Abs(rotation_radian);
            return (int)(drop * Math.Sin(abs / 2.0) * 2.0 * Math.Sin(abs / 2.0));
        }

        /// <summary>
        /// Angle between the X axis and its projection on the XY plane, negative when X points
        /// down; e.g. X axis (0.995, 0, 0.0998) gives 0.1 rad, or 5.7 with degrees rounded to one
        /// decimal.
        /// </summary>
        private double calculate_inclination(Matrix3d matrix, bool convert_to_degree)
        {
            var xaxis = matrix.CoordinateSystem3d.Xaxis;
            var res = xaxis.GetAngleTo(new Vector3d(xaxis.X, xaxis.Y, 0).GetNormal());
            if (xaxis.Z < 0) res *= -1;
            return convert_to_degree ? Math.Round(res * 180 / Math.PI, 1) : res;
        }

        private bool double_equals(double x1, double x2, double delta)
        {
            // True only when the difference is strictly smaller than the magnitude of delta.
            return Math.Abs(x1 - x2) < Math.Abs(delta);
        }

        private Matrix3d get_noseover_rotation_matrix(bravitoInfo info)
        {
            var theta = info.Slope;
            // Rotates by Slope degrees about -Y through the origin, so a positive slope tilts +X
            // upward.
            return Matrix3d.Rotation(theta * Math.PI / 180, new Vector3d(0, -1, 0), new Point3d());
        }

        private double get_noseover_divider_x(bravitoInfo info)
        {
            // Sloped case: horizontal projection of start plus both slope lengths; e.g. 1000 at 30
            // degrees gives 866.
            if (info.Slope > 0)
            {
                var angle = info.Slope * Math.PI / 180;
                var length = info.StartStation + info.AdjustSlopeLength + info.FixedSlopeLength;
                return length * Math.Cos(angle);
            }
            else
            {
                // Flat or downward case: start plus both horizontal lengths, without projection.
                return info.StartStation + info.FixedHorizontalLength + info.AdjustHorizontalLength;
            }
        }

        private List<Point3d> get_nose_over_segs()
        {
            var result = new List<Point3d>();

            return result;
        }
    }

}
