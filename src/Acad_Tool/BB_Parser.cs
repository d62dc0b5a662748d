/*
 * Reads a block reference from the working drawing and derives conveyor geometry from what it
 * contains. From a centre-line polyline it takes the start and end points, length, kind (straight,
 * curve or nose-over), slope, curve angle and elevation-change points. From a nested drive-station
 * block name it takes type, width and length. parseBB is the entry point: it opens the reference
 * in a transaction, picks the centre line, records nested block names and positions, commits, and
 * then hands these to parseCenterLine and parseBlockCollections, which write the public
 * properties. Values persist on the instance, so a property that a later parse does not touch
 * keeps its earlier value. fillCPX forwards cp4, cp2 and slope, so it depends on a prior
 * successful parseBB.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Acad_Tool
{
    public class BB_Parser
    {
        public bool parseStatus
        {
            get;

            set;
        } = false;

        public bool isNoseOver
        {
            get;

            set;
        } = false;

        public bool isCurve
        {
            get;

            set;
        } = false;

        public bool isStraight
        {
            get;

            set;
        } = false;

        public int conType
        {
            get;

            set;
        }

        public Point3d cp4
        {
            get;

            set;
        } = Point3d.Origin;

        public Point3d cp2
        {
            get;

            set;
        } = Point3d.Origin;

        public double slope
        {
            get;

            set;
        } = 0.0;

        public double conLength
        {
            get;

            set;
        } = 0.0;

        public int curveAngle
        {
            get;

            set;
        } = 0;

        public Point3d elevationChangeStart
        {
            get;

            set;
        } = Point3d.Origin;

        public Point3d elevationChangeEnd
        {
            get;

            set;
        } = Point3d.Origin;

        public Point3d driveInsertionPoint
        {
            get;

            set;
        } = Point3d.Origin;

        public double driveLength

        {
            get;

            set;
        } = 0.0;

        public int conWidth
        {
            get;

            set;
        } = 0;


        /// <summary>
        /// Returns false for anything that is not a block insert, for xref definitions and layout,
        /// model or paper space records, and when no usable centre line is found. It returns true
        /// only after parseCenterLine succeeds and the nested blocks have been scanned.
        /// </summary>
        public bool parseBB(ObjectId id)
        {
            parseStatus = false;
            // The DXF class name is checked before any transaction is opened, so objects that are
            // not inserts cost nothing.
            if (id.ObjectClass.DxfName != "INSERT") return false;

            Boolean validCenterLine = false;
            Polyline CenterLine = null;
            Matrix3d insertionMatrix = Matrix3d.Identity;
            List<Tuple<String, Point3d>> blockInfos = new List<Tuple<String, Point3d>>();
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                BlockReference blk = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (blk == null)
                {
                    transaction.Commit();
                    return false;
                }

                BlockTableRecord btr = transaction.GetObject(blk.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null || btr.IsFromExternalReference)
                {
                    transaction.Commit();
                    return false;
                }

                if (
                    SymbolUtilityServices.IsBlockLayoutName(btr.Name) ||
                    SymbolUtilityServices.IsBlockModelSpaceName(btr.Name) ||
                    SymbolUtilityServices.IsBlockPaperSpaceName(btr.Name)
                    )
                {
                    transaction.Commit();
                    return false;
                }

                // BlockTransform maps block-definition coordinates to world coordinates;
                // parseCenterLine uses it to place cp4 and cp2.
                insertionMatrix = blk.BlockTransform;
                // Only lightweight polylines on a layer whose name contains this text, in any
                // letter case, can serve as the centre line.
                Regex rx = new Regex(".*TELROLOR_BLK_DET_Center lines.*", RegexOptions.IgnoreCase);
                foreach (ObjectId id2 in btr)
                {
                    if (id2.ObjectClass.DxfName == "LWPOLYLINE")
                    {
                        Polyline pline = transaction.GetObject(id2, OpenMode.ForRead) as Polyline;
                        if (pline == null) continue;
                        if (!rx.IsMatch(pline.Layer)) continue;
                        // Polylines shorter than 500 drawing units are skipped; if several
                        // qualify, the last one met in the record wins.
                        if (pline.Length < 500.0) continue;
                        CenterLine = pline;
                    }
                    else if (id2.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference bl = transaction.GetObject(id2, OpenMode.ForRead) as BlockReference;
                        if (bl == null) continue;
                        // The position is kept in the definition's own coordinates;
                        // insertionMatrix is not applied to it.
                        blockInfos.Add(new Tuple<String, Point3d>(bl.Name, bl.Position));
                    }
                }
                transaction.Commit();
            }

            validCenterLine = parseCenterLine(CenterLine, insertionMatrix);
            if (!validCenterLine) return false;
            // Drive-station values are read only when the centre line is valid; otherwise they
            // keep what an earlier parse set.
            parseBlockCollections(blockInfos);
            return true;
        }

        /// <summary>
        /// Each 2D vertex is lifted to Z=0, mapped by the polyline's ECS into block coordinates,
        /// then by the block transform into world coordinates. The first vertex becomes cp4 and the
        /// last becomes cp2.
        /// </summary>
        private Boolean parseCenterLine(Polyline pline, Matrix3d blkTransform)
        {
            if (pline == null) return false;
            if (!parseEquipmentType(pline)) return false;

            int count = pline.NumberOfVertices;
            Point2d cp4_2d = pline.GetPoint2dAt(0);
            Point2d cp2_2d = pline.GetPoint2dAt(count - 1);
            Matrix3d cl_matrix = pline.Ecs;

            // Parse starting points 
            Point3d cp4_3d = new Point3d(cp4_2d.X, cp4_2d.Y, 0);
            cp4_3d = cp4_3d.TransformBy(cl_matrix);
            cp4 = cp4_3d.TransformBy(blkTransform);

            // Parse Ending Points
            cp4_3d = new Point3d(cp2_2d.X, cp2_2d.Y, 0);
            cp4_3d = cp4_3d.TransformBy(cl_matrix);
            cp2 = cp4_3d.TransformBy(blkTransform);

            // Parse elevation change points
            cp4_3d = new Point3d(cp4_2d.X, cp4_2d.Y, 0);
            // The elevation-change points default to the two ends in block coordinates (ECS only,
            // no block transform); the nose-over parser may overwrite them.
            elevationChangeStart = cp4_3d.TransformBy(cl_matrix);
            cp4_3d = new Point3d(cp2_2d.X, cp2_2d.Y, 0);
            elevationChangeEnd = cp4_3d.TransformBy(cl_matrix);

            // The length is measured in block-definition units, so it does not reflect any scale
            // on the reference.
            conLength = pline.Length;

            if (isStraight)
            {
                // Slope is the tilt of the block's X axis out of the XY plane, in degrees. For
                // example, an axis along (1,0,1) makes 45° with (1,0,0), and the result is negated
                // when Z is below zero, so a falling block gives a negative slope.
                Vector3d bxAxis = blkTransform.CoordinateSystem3d.Xaxis;
                Vector3d bxAxisXY = new Vector3d(bxAxis.X, bxAxis.Y, 0);
                slope = bxAxis.GetAngleTo(bxAxisXY) * (180 / Math.PI);
                if (bxAxis.Z < 0) slope = -slope;
                return true;
            }
            else if (isCurve)
            {
                Vector3d bxAxis = blkTransform.CoordinateSystem3d.Xaxis;
                Vector3d bxAxisXY = new Vector3d(bxAxis.X, bxAxis.Y, 0);
                slope = bxAxis.GetAngleTo(bxAxisXY) * (180 / Math.PI);
                if (bxAxis.Z < 0) slope = -slope;
                parseCurveCenterLine(pline);
                return true;
            }
            else if (isNoseOver)
            {
                // For a nose-over, slope comes from the arc bulge rather than from the block
                // orientation.
                parseNoseoverCenterLine(pline);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Classifies the line by vertex count: fewer than two fails, and two with a zero
        /// first-segment bulge is straight. Two with any bulge is a curve, and three or more is a
        /// nose-over. All flags are cleared first, so a true result leaves exactly one set.
        /// </summary>
        private Boolean parseEquipmentType(Polyline pline)
        {
            isCurve = false;
            isStraight = false;
            isNoseOver = false;
            if (pline.NumberOfVertices < 2) return false;
            if (pline.NumberOfVertices == 2)
            {
                double bulge = pline.GetBulgeAt(0);
                // Double.Epsilon is the smallest positive double, so this amounts to an exact zero
                // test.
                if (Math.Abs(bulge - 0.0) < Double.Epsilon)
                {
                    isStraight = true;
                    return true;
                }
                isCurve = true;
                return true;
            }
            isNoseOver = true;
            return true;
        }

        /// <summary>
        /// A bulge is the tangent of a quarter of the arc's included angle, so 4·atan(bulge)
        /// recovers the angle. For example, a bulge of 0.41421 gives about π/2, and curveAngle
        /// becomes 90. Only 90, 60, 45 and 30 degrees are recognised, within 1e-6 radians and
        /// ignoring sign; any other arc leaves curveAngle unchanged.
        /// </summary>
        private void parseCurveCenterLine(Polyline pline)
        {
            double[] curves = { Math.PI / 2, Math.PI / 3, Math.PI / 4, Math.PI / 6 };
            foreach (var curve in curves)
            {
                double bulge = Math.Atan(pline.GetBulgeAt(0)) * 4;
                if (Math.Abs(Math.Abs(bulge) - curve) < 1e-6)
                {
                    curveAngle = (int)Math.Round(curve * (180 / Math.PI));
                }
            }
        }

        /// <summary>
        /// Matches nested block names case-sensitively. The T digits are optional, and an empty
        /// group gives conType 0; W and L need at least one digit, followed by an underscore. For
        /// example, "X_DriveStation_T2_W800_L1200_A" gives conType 2, conWidth 800 and driveLength
        /// 1200. If several names match, the last one wins, and a digit run too long for int makes
        /// int.Parse throw.
        /// </summary>
        private void parseBlockCollections(List<Tuple<String, Point3d>> blocks)
        {
            Regex rx = new Regex("^.*_DriveStation_T([0-9]*)_W([0-9]+)_L([0-9]+)_.*$");
            foreach (var block in blocks)
            {
                Match m = rx.Match(block.Item1);
                if (!m.Success) continue;
                conType = m.Groups[1].Value == "" ? 0 : int.Parse(m.Groups[1].Value);
                conWidth = int.Parse(m.Groups[2].Value);
                driveLength = int.Parse(m.Groups[3].Value);
                driveInsertionPoint = block.Item2;
            }
        }

        /// <summary>
        /// Walks interior vertices 1 to n-2 and reads the bulge of the segment starting at each.
        /// For every arc, slope is its included angle in degrees, for example a bulge of 0.0875
        /// gives about 20°. The sign is positive only when the arc's end vertex is higher in Z, so
        /// equal heights count as falling. Later arcs overwrite earlier results.
        /// </summary>
        private void parseNoseoverCenterLine(Polyline pline)
        {
            for (int i = 1; i < pline.NumberOfVertices - 1; i++)
            {
                double bulge = pline.GetBulgeAt(i);
                if (bulge == 0) continue;
                Point3d pt1 = pline.GetPoint3dAt(i);
                Point3d pt2 = pline.GetPoint3dAt(i + 1);
                double radians = 4 * Math.Atan(bulge);
                double degrees = radians * (180 / Math.PI);
                int dir = pt1.Z < pt2.Z ? 1 : -1;
                slope = Math.Abs(degrees) * dir;
                // On a rising arc the elevation change spans the segment before it, from vertex
                // i-1 to i. On a falling arc it spans the segment after it, from i+1 to i+2,
                // clamped to the last vertex.
                if (slope > 0)
                {
                    elevationChangeStart = pline.GetPoint3dAt(i - 1);
                    elevationChangeEnd = pline.GetPoint3dAt(i);
                }
                else
                {
                    elevationChangeStart = pline.GetPoint3dAt(i + 1);
                    elevationChangeEnd = pline.GetPoint3dAt(Math.Min(i + 2, pline.NumberOfVertices - 1));
                }
            }
        }

        /// <summary>
        /// Uses whatever cp4, cp2 and slope the last parse left; reference is passed through
        /// unchanged.
        /// </summary>
        public void fillCPX(ObjectId id, double reference)
        {
            BG_Attribute_Handler.fillCPX(id, cp4, cp2, slope, reference);
        }

        /// <summary>
        /// Reports only the kind flags and conType, for diagnostics.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("BB Info");
            sb.AppendLine(String.Format("Is Straight : {0}", isStraight));
            sb.AppendLine(String.Format("Is Curve : {0}", isCurve));
            sb.AppendLine(String.Format("Is Noseover : {0}", isNoseOver));
            sb.AppendLine(String.Format("Con Type : {0}", conType));
            return sb.ToString();
        }
    }
}
