/*
 * Works out where supports go along a conveyor block reference and which support drawing to load
 * for it. The constructor reads the conveyor's info and its inclination once.
 * GetSupportInsertionPoints lays out points in the block's own frame, choosing the layout by
 * conveyor name or type and spacing them with CalMidPoints, then moves them into world coordinates
 * with the block transform. LoadSupportDefinition builds a support file name from the point's
 * height above the floor level given at construction and from the conveyor type, and loads that
 * block definition from the support folder. GetConveyorRotationMat gives the orientation to insert
 * a support with.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using Matrix_Functions;
using System.IO;
#pragma warning disable CA1416

namespace Acad_Tool
{
    class ConveyorSUP
    {
        /// <summary>
        /// Slope of the conveyor in radians, set once in the constructor; SelectConvSupport passes
        /// it to the conveyor support lookup.
        /// </summary>
        public double Inclination { get; private set; }

        /// <summary>
        /// Conveyor data read from the reference; may be null, in which case CalculateInclination
        /// returns 0 and GetSupportInsertionPoints returns null.
        /// </summary>
        private bravitoInfo _info;
        /// <summary>
        /// Floor level subtracted from a support point's Z to get the elevation used to pick a
        /// support.
        /// </summary>
        private double _ffl;
        private ObjectId _refId;
        public ConveyorSUP(ObjectId refId,double ffl)
        {
            _refId = refId;
            _info = bravitoInfo.getBravitoInfo(_refId);
            _ffl = ffl;
            // Runs last because it reads both _refId and _info.
            Inclination = CalculateInclination();
        }
        /// <summary>
        /// calculate the inclination for the support
        /// </summary>
        double CalculateInclination()
        {
            if (_info == null)
                return 0;
            if (_info.BravitoType == Bravito_T.ConveyorModelNoseOver)
            {
                // Nose-over conveyors carry their slope in degrees, e.g. 15 becomes 15·π/180 ≈
                // 0.2618 rad.
                return  _info.Slope*Math.PI / 180 ;
            }else if(_info.BravitoType == Bravito_T.ConveyorModelStraight)
            {
                BlockReference br;
                Matrix3d trans;
                // Reads the block transform in a short read-only transaction on the working
                // database.
                using (Transaction trans1 = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    br = trans1.GetObject(_refId, OpenMode.ForRead) as BlockReference;
                    trans = br.BlockTransform;
                    trans1.Commit();
                }
                Vector3d slope = trans.CoordinateSystem3d.Xaxis;
                // For an unscaled block the X axis is a unit vector along the conveyor, so its Z
                // component is the sine of the slope: a Z of 0.2588 gives about 0.2618 rad (15°).
                double inclination =Math.Asin(slope.Z);
                return inclination;
            }    
            // Any other type, such as curve, divert or merge, is treated as level.
            return 0;
        }
        public ObjectId LoadSupportDefinition(Point3d insertPoint)
        {
            string fileName = SelectConvSupport(insertPoint);
            string fileFullName = dir + fileName +".dwg";
            // When the composed path doesn't exist, ObjectId.Null is returned instead of loading
            // anything.
            if (File.Exists(fileFullName))
            {
                return Block_Handler.LoadBlockDefinition(new FileInfo(fileFullName));
            }
            return ObjectId.Null;
        }
        #region T9
        /// <summary>
        /// Points are built in the block's local frame, where X runs from 0 to _info.Length, and
        /// turned into world points before return. Check order matters: names T1 and T11 are
        /// matched before the curve type test, and all name tests come before the divert and merge
        /// test.
        /// </summary>
        public List<CustomizedPoint3d> GetSupportInsertionPoints()
        {
            var insertPts = new List<CustomizedPoint3d>();
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            if (_info == null)
            {
                ed.WriteMessage("\n Non BRAVITO conveyors.");
                return null;
            }  
            ed.WriteMessage("\n" + _info.BravitoType);
            ed.WriteMessage("\n" + _info.Name);
            //T1 
            if (_info.Name == "T1" || _info.Name == "T11")
            {
                insertPts = GetSupportPoints_T1();
            }
            else if (_info.BravitoType ==Bravito_T.ConveyorModelCurve)
            {
                // Curve, divert and merge conveyors get one point at the block origin, which the
                // transform below turns into the block's insertion point.
                insertPts.Add(new CustomizedPoint3d());
            }
            else if (_info.Name == "T21"|| _info.Name == "T31") 
            {
                insertPts = GetSupportPoints_T21();
            }else if(_info.Name == "T22"|| _info.Name == "T32")
            {
                insertPts = GetSupportPoints_T22();
            }else if (_info.Name == "T23" || _info.Name == "T33")
            {
                insertPts = GetSupportPoints_T23();
            }else if (_info.Name == "T10")
            {
                insertPts = GetSupportPoints_T10();
            }else if (_info.Name == "T2"|| _info.Name == "T3")
            {
                insertPts = GetSupportPoints_T2();
            }else if (_info.BravitoType == Bravito_T.ConveyorModelDivert || _info.BravitoType == Bravito_T.ConveyorModelMerge)
            {
                insertPts.Add(new CustomizedPoint3d());
            }
            else
            {
                // Unmatched names give null, which skips the transform and is returned as is.
                insertPts = null;
            }
            //Transform
            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(_refId, OpenMode.ForRead) as BlockReference;
                if (br != null && insertPts != null)
                {
                    Matrix3d transMat = br.BlockTransform;
                    foreach (var item in insertPts)
                    {
                        // Each point is replaced in place, so its isMarked flag is kept.
                        item.Point = item.Point.TransformBy(transMat);
                    }
                }
                trans.Commit();
            }
            return insertPts;
        }
        private List<CustomizedPoint3d> GetSupportPoints_T1()
        {
            List<Point3d> pointList = new List<Point3d>();
            Point3d startPoint = new Point3d();
            Point3d endPoint = new Point3d(_info.Length, 0, 0);
            // Supports over the whole length, 350 in from each end and at most 3000 apart, all
            // marked.
            return CalMidPoints(startPoint, endPoint, 3000, 350, 350,true);
        }
        private List<CustomizedPoint3d> GetSupportPoints_T2()
        {
            List<Point3d> pointList = new List<Point3d>();
            Point3d startPoint = new Point3d();
            Point3d endPoint = new Point3d(_info.Length, 0, 0);
            // Same layout as T1, lowered by 89.5 in Z.
            startPoint = startPoint.Add(new Vector3d(0, 0, -89.5));
            endPoint = endPoint.Add(new Vector3d(0, 0, -89.5));
            return CalMidPoints(startPoint, endPoint, 3000, 350, 350,true);
        }
        private List<CustomizedPoint3d> GetSupportPoints_T10()
        {
            var output = GetSupportPoints_T1();
            var p = output[output.Count-1];
            // Only the last point of the T1 layout is dropped by 75 in Z.
            output[output.Count - 1] = new CustomizedPoint3d( p.Point.Add(new Vector3d(0, 0, -75)));
            return output;
        }
        private List<CustomizedPoint3d> GetSupportPoints_T21()
        {
            //T21,T31 can borrow this
            List<CustomizedPoint3d> output = new List<CustomizedPoint3d>();
            Point3d startPoint = new Point3d();
            Point3d endPoint = new Point3d(_info.Length, 0, 0);
            // h sits MotorPlacement + 750 back from the far end and e a further 1500 back; the
            // span between e and h gets only the points from the two runs' margins.
            Point3d e = new Point3d(_info.Length - _info.MotorPlacement-750 - 1500, 0, 0);
            Point3d h = new Point3d(_info.Length - _info.MotorPlacement - 750, 0, 0);
            output.AddRange(CalMidPoints(startPoint, e, 3000, 350, 300));
            // This run starts at the far end and walks back toward h, so its 350 margin is at the
            // conveyor end and its 300 margin at h.
            output.AddRange(CalMidPoints(endPoint, h, 3000, 350, 300));
            return output;
        }
        private List<CustomizedPoint3d> GetSupportPoints_T22()
        {
            //T22,T32 can borrow this
            List<CustomizedPoint3d> output = new List<CustomizedPoint3d>();
            Point3d startPoint = new Point3d();
            // Layout is a slope from the origin, a bend, then a level run to the far end.
            double inclination = _info.Slope * Math.PI / 180;
            double a = _info.StartStation + _info.AdjustSlopeLength + _info.FixedSlopeLength;
            Vector3d dir = new Vector3d(Math.Cos(inclination), 0, Math.Sin(inclination)).GetNormal();
            Point3d bottomPoint = startPoint.Add(dir.MultiplyBy(a));
            // Tan(θ/2)·Radius is the tangent length of a bend of that radius turning through θ;
            // bottomPoint to b runs along the slope and b to c along X, each tangent lengthened by
            // its Xtra value.
            Point3d b = bottomPoint.Add(dir.MultiplyBy(Math.Tan(inclination / 2) * _info.Radius + _info.XtraBendLengthElevation));
            Point3d c = b.Add(new Vector3d(1, 0, 0).MultiplyBy(Math.Tan(inclination / 2) * _info.Radius + _info.XtraBendLengthHorizontal));
            Point3d d = c.Add(new Vector3d(1, 0, 0).MultiplyBy(_info.AdjustHorizontalLength - _info.MotorPlacement));
            Point3d e = d.Add(new Vector3d(1, 0, 0).MultiplyBy(_info.FixedHorizontalLength));
            Point3d f = e.Add(new Vector3d(1, 0, 0).MultiplyBy(_info.EndStation + _info.MotorPlacement));
            // The sloped run is marked and both level runs are not; the level runs are walked from
            // their far points back.
            output.AddRange(CalMidPoints(startPoint, bottomPoint, 3000, 350, 300));
            output.AddRange(CalMidPoints(d, c, 3000, 350, 350,false));
            output.AddRange(CalMidPoints(f, e, 3000, 350, 300, false));
            return output;
        }
        private List<CustomizedPoint3d> GetSupportPoints_T23()
        {
            //T23,T33 can borrow this
            List<CustomizedPoint3d> output = new List<CustomizedPoint3d>();
            Point3d startPoint = new Point3d();
            // Mirror of T22: a level run first, then a bend into the slope; the tangent lengths
            // here use tan(-θ/2).
            double inclination = _info.Slope * Math.PI / 180;
            double a = _info.StartStation + _info.FixedHorizontalLength + _info.AdjustHorizontalLength;
            double b = _info.EndStation + _info.AdjustSlopeLength + _info.FixedSlopeLength;
            Point3d c = startPoint.Add(new Vector3d(1, 0, 0).MultiplyBy(a));
            Point3d d = c.Add(new Vector3d(1, 0, 0).MultiplyBy(Math.Tan(-inclination / 2) * _info.Radius + _info.XtraBendLengthHorizontal));
            Vector3d dir = new Vector3d(Math.Cos(inclination),0,Math.Sin(inclination)).GetNormal();
            Point3d e = d.Add(dir.MultiplyBy(Math.Tan(-inclination / 2) * _info.Radius + _info.XtraBendLengthElevation));
            Point3d f = e.Add(dir.MultiplyBy(_info.AdjustSlopeLength - _info.MotorPlacement));
            Point3d g = f.Add(dir.MultiplyBy(_info.FixedSlopeLength));
            Point3d h = g.Add(dir.MultiplyBy(_info.EndStation + _info.MotorPlacement));
            // Here the level run is unmarked and both sloped runs are marked, the reverse of T22.
            output.AddRange(CalMidPoints(startPoint, c, 3000, 350, 300,false));
            output.AddRange(CalMidPoints(f, e, 3000, 350, 350,  true));
            output.AddRange(CalMidPoints(h, g, 3000, 350, 300,true));

            return output;
        }
        /// <summary>
        /// Spaces points from p1 toward p2, inset by margin1 at p1 and margin2 at p2, no more than
        /// midseg apart. Example: p1 at 0 and p2 at 10000 on X, midseg 3000, margins 350. The inset
        /// span 350..9650 is 9300 long, and ceil(3.1) = 4 gaps of 2325 give points at 350, 2675,
        /// 5000 and 7325, then 9650 is added as the end point.
        /// </summary>
        private List<CustomizedPoint3d> CalMidPoints(Point3d p1,Point3d p2,double midseg,double margin1, double margin2,bool isMarked = true)
        {
            Vector3d dir = (p1.GetVectorTo(p2)).GetNormal();
            Point3d start = p1.Add(dir.MultiplyBy(margin1));
            Point3d end = p2.Add(dir.MultiplyBy(-margin2));
            double dist = start.DistanceTo(end);
            // Rounding up keeps every gap at or below midseg.
            int segNum = (int)Math.Ceiling( dist/midseg );
            double gap = dist / segNum;
            List<CustomizedPoint3d> output = new List<CustomizedPoint3d>();
            for(int i = 0 ; i < segNum;i++)
            {
                var point = start.Add(dir.MultiplyBy(gap*i));
                var cstms = new CustomizedPoint3d(point);
                cstms.isMarked = isMarked;
                output.Add(cstms);
            }
            // The end point is added only when the inset span is over 250 long, so a short run
            // gets just its start point.
            if(dist > 250)
            {
                var cstms = new CustomizedPoint3d(end);
                cstms.isMarked = isMarked;
                output.Add(cstms);
            }
            return output;
        }
        /// <summary>
        /// The caller's transaction must be open. Straight conveyors take the level direction from
        /// CP4 to CP2 as the support's X axis and world Z as its Y axis, so the support stands
        /// upright whatever the conveyor's slope; other types reuse the block's own axes.
        /// </summary>
        public Matrix3d GetConveyorRotationMat(Autodesk.AutoCAD.DatabaseServices.Transaction trans)
        {
           
            BlockReference br = trans.GetObject(_refId, OpenMode.ForRead) as BlockReference;
            Matrix3d rotmat = Matrix3d.Identity;
            Matrix3d bt =  br.BlockTransform;
            if(_info.BravitoType == Bravito_T.ConveyorModelStraight)
            {
                Vector3d u = new Vector3d(0, 0, 1);
                Point3d cp4;
                //GetCP4
                bool con1 = Bravito_Attribute.GetCP4(_refId, out cp4);
                bool con2 = Bravito_Attribute.GetCP2(_refId, out Point3d cp2);
                Point3d top = new Point3d(cp2.X, cp2.Y, cp4.Z);
                Vector3d front = new Vector3d(cp2.X - cp4.X, cp2.Y - cp4.Y, 0).GetNormal();
                // Z × front gives the level axis perpendicular to the conveyor.
                Vector3d side = u.CrossProduct(front).GetNormal();
                rotmat = Matrix_Handler.BuildMatrix(front, u, side, new Point3d()) ;
            }
            else
            {
                //Support orientation: x = bt.Xaxis, y = bt.Zaxis, z = bt.Yaxis
                rotmat = Matrix_Handler.BuildMatrix(bt.CoordinateSystem3d.Xaxis, bt.CoordinateSystem3d.Zaxis, bt.CoordinateSystem3d.Yaxis, new Point3d());
            }
            return rotmat;
        }
        private string SelectConvSupport(Point3d startP)
        {
            // Height above floor level, e.g. Z 1200 with _ffl 200 gives 1000, which falls in the
            // 765–1665 band.
            double elevation = startP.Z - _ffl;
            string fileSubName = null;
            if(_info.BravitoType == Bravito_T.ConveyorModelStraight||_info.BravitoType == Bravito_T.ConveyorModelNoseOver)
            {
                fileSubName = FindConveyorSupportName(elevation, Inclination);
            } else if (_info.BravitoType == Bravito_T.ConveyorModelCurve)
            {
               // Only the first character of CurveDirection is used.
               fileSubName= FindCurveSupportName(elevation, _info.CurveDirection[0],_info.Angle);
            }else if (_info.BravitoType == Bravito_T.ConveyorModelDivert)
            {

                fileSubName = FindMDivSupportName(_info.CurveDirection,_info.Length);
            }
            else if (_info.BravitoType == Bravito_T.ConveyorModelMerge)
            {
               fileSubName= FindMerSupportName(_info.CurveDirection, _info.Length);
            }
            // Null for any other type.
            return fileSubName;
        }
        #endregion
        #region another API for support search
        /// <summary>
        /// return such as "BGH_SUP_1000_F_SH315-415_234319" 
        /// </summary>
        /// <param name="elev"></param>
        /// <param name="inclination"></param>
        /// <returns></returns>
        private static string FindConveyorSupportName(double elev, double inclination)
        {
            string file = null;
            // Bands are checked from the top down: 3165 or more gives null, as does 0 up to 180,
            // and any negative elevation selects the last name.
            if (elev >= 3165) { 
            }
            else if (elev >= 1665)
            {
                file = "BGH_SUP_1000_F_SH1665-3165_299031";
            }
            else if (elev >= 765)
            {
                file = "BGH_SUP_1000_F_SH765-1665_299030";
            }
            else if (elev >= 415)
            {
                file = "BGH_SUP_1000_F_SH415-765_299191";
            }
            else if (elev >= 315)
            {
                file = "BGH_SUP_1000_F_SH315-415_234319";
            }
            else if (elev >= 180)
            {
                file = "BGH_SUP_1000_F_SH180-315_787606";
            }
            else if (elev < 0)
            {
                file = "BGH_SUP_1000_C_SH950-3165_770170";
            }
            else
            {
            }
            return file;
        }
        private static string FindCurveSupportName(double TOB, char Direction, double angle)
        {
            string file = null;
            // Example: Direction 'L', angle 90 and TOB 400 give "BGH_SUP_MOTION06_CUR_L_90_350";
            // TOB above 2000 or strictly between 0 and 180 gives null, and TOB at or below 0 gives
            // the _Hanger name.
            file = "BGH_SUP_MOTION06_CUR_" + Direction + "_" + angle;
            if(TOB > 2000)
            {
                file = null;
            }
            else if (TOB >= 350)
            {
                file += "_350";
            }
            else if (TOB >= 220)
            {
                file += "_220";
            }
            else if (TOB >= 180)
            {
                file += "_180";
            }
            else if (TOB <= 0)
            {
                file += "_Hanger";
            }
            else
            {
                file = null;
            }
            return file;
        }
        private static string FindMDivSupportName(string dir,double length)
        {
            // Length is rounded, then truncated to tens by integer division: 1237.6 → 1238 → 1230.
            return string.Format("Divert_{0}_Motion06_{1}_SUP", dir, ((int)Math.Round(length) / 10 * 10).ToString());
        }
        private static string FindMerSupportName(string dir, double length)
        {
            // Same rounding to tens as the divert name.
            return string.Format("Merge_{0}_Motion06_{1}_SUP", dir, ((int)Math.Round(length) / 10 * 10).ToString());
        }
        /// <summary>
        /// Static lookup for straight conveyors without an instance; the returned FileInfo may name
        /// a file that doesn't exist, so callers need to check Exists.
        /// </summary>
        public static FileInfo GetSupportFileInfo(Point3d startP, double floor, double inclination)
        {
            string extName = ".dwg";
            double elevation = startP.Z - floor;
            string fileSubName = null;
            fileSubName = FindConveyorSupportName(elevation, inclination);
            string fileFullName = dir + fileSubName + extName;
            return new FileInfo(fileFullName);
        }
        #endregion
        /// <summary>
        /// Support drawing folder; LoadSupportDefinition and GetSupportFileInfo resolve names
        /// against it with a .dwg extension.
        /// </summary>
        private static string dir = @"C:\ProgramData\Autodesk\ApplicationPlugins\TELVOTRO_Acad_Tool.bundle\Contents\Resources\Supports\";
    }
}
#pragma warning restore CA1416
