/*
 * Builds maintenance access volumes as 3D solids beside selected conveyor block references.
 * GenerateMVolume asks the user for INSERT entities, reads each one's conveyor data through
 * bravitoInfo, and calls GetVolumeInfo for a 2D outline in the conveyor's local frame and
 * GetVolumeName for a name. The outline is extruded by CreateSolidFromPoints from SolidCreator,
 * then placed with a matrix that keeps the block's plan rotation and position but moves it to the
 * requested absolute level. The result is either appended to model space directly or wrapped in a
 * new block definition and inserted, with the conveyor's attribute values copied over.
 */
using Acad_Tool;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Math_Functions;


namespace Acad_Tool
{
    public class MVolumeCreator : SolidCreator
    {
        /// <summary>
        /// width and height set the size of the volume, level is the absolute Z of its base, isLeft
        /// picks the conveyor side, and asBlock chooses a block reference over a bare solid.
        /// </summary>
        public void GenerateMVolume(int width, int height, double level, bool isLeft, bool asBlock)
        {
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            editor.WriteMessage("\nGenerating Maintanence Volume.");
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\nSelect Conveyors to add Maintainence Volume : ";
            // The filter allows only block references in the selection; those that bravitoInfo
            // cannot read are skipped in the loop.
            TypedValue[] acTypValAr = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") };
            SelectionFilter filter = new SelectionFilter(acTypValAr);
            PromptSelectionResult selection = editor.GetSelection(pso, filter);

            if (selection.Status != PromptStatus.OK) return;
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable blktbl = tr.GetObject(HostApplicationServices.WorkingDatabase.BlockTableId,
                                          OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace = tr.GetObject(blktbl[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in selection.Value.GetObjectIds())
                {
                    bravitoInfo info = bravitoInfo.getBravitoInfo(id);
                    if (info == null) { continue; }
                    BlockReference refer = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    // Get the plan length of the Conveyor
                    Matrix3d mat = refer.BlockTransform;
                    // The local points (0,0,0) and (Length,0,0) are sent to world space and
                    // measured in XY only, so a sloped or scaled conveyor gives its plan length,
                    // e.g. a 5000 length along a 30° incline gives about 4330.
                    Point3d start = new Point3d(0, 0, 0).TransformBy(mat);
                    Point3d end = new Point3d(info.Length, 0, 0).TransformBy(mat);
                    double distance = new Point2d(start.X, start.Y).GetDistanceTo(new Point2d(end.X, end.Y));
                    // Get the info of the solid as a list of Points2d and level
                    List<Tuple<Point2d, double>> info_list = GetVolumeInfo(info, width, distance, isLeft);
                    // Generate Solid Name ...
                    string name = GetVolumeName(info, width, distance, height, isLeft);

                    //Construct Solid
                    Solid3d solid = CreateSolidFromPoints(height, info_list);
                    // A null solid from the extrusion skips this conveyor without stopping the
                    // rest of the selection.
                    if (solid == null) { continue; }
                    // Generate the transformation Matrix
                    Vector3d v_xaxis = mat.CoordinateSystem3d.Xaxis;
                    Vector3d v_yaxis = mat.CoordinateSystem3d.Yaxis;
                    Vector3d v_zaxis = mat.CoordinateSystem3d.Zaxis;
                    // The block's X and Y axes are flattened into the XY plane before normalizing,
                    // so any tilt of the conveyor is dropped and only its plan rotation remains.
                    Vector3d x_axis = new Vector3d(v_xaxis.X, v_xaxis.Y, 0).GetNormal();
                    Vector3d y_axis = new Vector3d(v_yaxis.X, v_yaxis.Y, 0).GetNormal();
                    // Z comes from the cross product of the flattened axes, so for a mirrored
                    // block it points down rather than up.
                    Vector3d z_axis = x_axis.CrossProduct(y_axis).GetNormal();
                    Point3d origin = refer.Position;
                    Matrix3d CADMatrix = Matrix_Functions.Matrix_Handler.BuildMatrix(x_axis, y_axis, z_axis, origin);

                    // CADMatrix puts the origin at the block's Z; adding deltaz after that moves
                    // the base to exactly level, e.g. a block at Z 1200 with level 0 gets deltaz
                    // -1200.
                    double deltaz = level - refer.Position.Z;
                    // PreMultiplyBy puts the displacement on the left, so it acts after the block
                    // placement.
                    Matrix3d zDispMat = Matrix3d.Displacement(new Vector3d(0, 0, deltaz));     // z-adjustment matrix
                    if (asBlock)
                    {
                        string[] exclude = { "REF_DESC" };
                        // The new definition is named by GetVolumeName, so conveyors with the same
                        // data and options produce the same definition name.
                        ObjectId btrid = Block_Functions.Block_Handler.CreateBlockTableRecord(db, name, new Entity[] { solid }, exclude, 5);
                        ObjectId blockrefid = Block_Functions.Block_Handler.InsertBlockReference(btrid, CADMatrix.PreMultiplyBy(zDispMat));
                        Block_Functions.Block_Handler.CopyAttributeValue(id, blockrefid);
                    }
                    else
                    {
                        solid.TransformBy(CADMatrix.PreMultiplyBy(zDispMat));
                        // Model space was opened for read, so it is upgraded for the append and
                        // downgraded back for the next iteration.
                        modelSpace.UpgradeOpen();
                        modelSpace.AppendEntity(solid);
                        tr.AddNewlyCreatedDBObject(solid, true);
                        modelSpace.DowngradeOpen();
                    }
                }
                tr.Commit();
            }

        }

        public void ShowError(string msg)
        {
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            editor.WriteMessage(msg);
        }

        /// <summary>
        /// Returns the outline as ordered points, each paired with the bulge of the segment to the
        /// next point, in the conveyor's local frame where X runs along the conveyor and Y across
        /// it.
        /// </summary>
        public List<Tuple<Point2d, double>> GetVolumeInfo(bravitoInfo info, int width, double distance, bool isLeft) // my_list is a Type Tuple<Point,double> where double describes the bulge to next point
        {
            List<Tuple<Point2d, double>> my_list = new List<Tuple<Point2d, double>>();
            // flag sets which side of the conveyor the volume lies on: positive Y for left,
            // negative Y for right.
            int flag = isLeft ? 1 : -1;
            double con_width = info.Width;
            if (info.BravitoType == Bravito_T.ConveyorModelStraight)
            {
                // The straight case is a rectangle starting a 150 clearance beyond the conveyor
                // edge, e.g. conveyor width 800, width 1000, left side: Y from 550 to 1550 and X
                // from 0 to distance.
                Point2d start = new Point2d(0, flag * (con_width / 2 + 150));
                Point2d end = start + new Vector2d(0, flag * width);
                Point2d start2 = end + new Vector2d(distance, 0);
                Point2d end2 = start2 + new Vector2d(0, -flag * width);
                my_list.Add(new Tuple<Point2d, double>(start, 0));
                my_list.Add(new Tuple<Point2d, double>(end, 0));
                my_list.Add(new Tuple<Point2d, double>(start2, 0));
                my_list.Add(new Tuple<Point2d, double>(end2, 0));
            }
            else if (info.BravitoType == Bravito_T.ConveyorModelNoseOver)
            {
                // For a nose-over the plan length is rebuilt from the conveyor data, overriding
                // the measured distance: the horizontal lengths plus one station length, picked by
                // the sign of the slope.
                distance = info.AdjustHorizontalLength + info.FixedHorizontalLength + info.XtraBendLengthHorizontal + (info.Slope < 0 ? info.StartStation : info.EndStation);
                // The sloped lengths plus the other station are projected onto the plan through
                // the cosine of the slope.
                distance += Math.Abs((info.FixedSlopeLength + info.AdjustSlopeLength + info.XtraBendLengthElevation + (info.Slope < 0 ? info.EndStation : info.StartStation)) * Math.Cos(Unit_Handler.deg_to_rad(info.Slope)));
                // The bend adds its radius times the sine of the slope; Abs keeps each added part
                // positive whichever way the conveyor slopes.
                distance += Math.Abs(info.Radius * Math.Sin(Unit_Handler.deg_to_rad(info.Slope)));
                Point2d start = new Point2d(0, flag * (con_width / 2 + 150));
                Point2d end = start + new Vector2d(0, flag * width);
                Point2d start2 = end + new Vector2d(distance, 0);
                Point2d end2 = start2 + new Vector2d(0, -flag * width);
                my_list.Add(new Tuple<Point2d, double>(start, 0));
                my_list.Add(new Tuple<Point2d, double>(end, 0));
                my_list.Add(new Tuple<Point2d, double>(start2, 0));
                my_list.Add(new Tuple<Point2d, double>(end2, 0));
            }
            else if (info.BravitoType == Bravito_T.ConveyorModelCurve)
            {
                // Calculate needed parameters
                double angle = Unit_Handler.deg_to_rad(info.Angle);
                string curveDirection = info.CurveDirection;
                // Any curve direction other than "Left" is handled as a right curve.
                int direction = curveDirection == "Left" ? 1 : -1;
                // When the volume lies on the inside of the curve, its outer radius R -
                // (con_width/2 + 150 + width) would go below zero, so width is cut down to reach
                // the center, e.g. R 1000, conveyor width 800, width 600 gives 450.
                if (width + con_width / 2 + 150 > info.Radius && flag * direction > 0)
                {
                    // This narrowing is local only; the caller's width, and so the generated name,
                    // keeps the requested value.
                    width = (int)(info.Radius - con_width / 2 - 150);
                }
                // The curve center sits on the local Y axis at distance Radius, to the left or
                // right by direction, so the conveyor starts at the local origin tangent to X.
                Point2d center = new Point2d(0, info.Radius * direction);
                Vector2d start_v = center.GetVectorTo(new Point2d()).GetNormal();
                // The end direction is the start radial vector swept by the curve angle, signed by
                // direction.
                Vector2d end_v = start_v.TransformBy(Matrix2d.Rotation(direction * angle, center));
                // The inner arc radius is R minus the clearance when the volume is on the inside
                // of the curve and R plus it when on the outside, because direction*flag gives the
                // sign.
                Point2d in_start = center + start_v.MultiplyBy(info.Radius - direction * flag * (con_width / 2 + 150));
                Point2d in_end = center + end_v.MultiplyBy(info.Radius - direction * flag * (con_width / 2 + 150));
                Point2d out_end = center + end_v.MultiplyBy(info.Radius - direction * flag * (con_width / 2 + 150 + width));
                Point2d out_start = center + start_v.MultiplyBy(info.Radius - direction * flag * (con_width / 2 + 150 + width));
                // The bulge of an arc is the tangent of a quarter of its angle, e.g. a 90° curve
                // gives tan(22.5°) ≈ 0.414; the returning outer arc uses the opposite sign because
                // it runs backwards.
                double start_bulge = Math.Tan(angle / 4 * direction);
                int end_bulge = 0;
                double end2_bulge = Math.Tan(angle / 4 * -direction);
                // The segments from in_end to out_end and from out_start back to in_start are
                // straight, so their bulges are zero.
                int start2_bulge = 0;

                my_list.Add(new Tuple<Point2d, double>(in_start, start_bulge));
                my_list.Add(new Tuple<Point2d, double>(in_end, end_bulge));
                my_list.Add(new Tuple<Point2d, double>(out_end, end2_bulge));
                my_list.Add(new Tuple<Point2d, double>(out_start, start2_bulge));


            }
            return my_list;
        }

        public string GetVolumeName(bravitoInfo info, int width, double distance, int height, bool isLeft)
        {
            string l_isLeft = isLeft ? "L" : "R";
            // The first character of the curve direction is used, and "ST" when the conveyor has
            // no curve direction.
            string l_curveDirection = info.CurveDirection == null ? "ST" : $"{info.CurveDirection[0]}";
            string curveDirection = info.CurveDirection == null ? "ST" : "CR";
            // For example a left curve, width 600, height 2000, distance 3141.6, angle 90, right
            // side gives "Access_Volume_CR_W600_H2000_3141_L90_R"; the distance is truncated, not
            // rounded.
            return $"Access_Volume_{curveDirection}_W{width}_H{height}_{(int)distance}_{l_curveDirection}{info.Angle}_{l_isLeft}";
        }
    }

}
