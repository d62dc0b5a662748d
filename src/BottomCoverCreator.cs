/*
 * Builds flat rectangular bottom-cover solids under a conveyor block reference, with up to five
 * segments per conveyor. init_conveyor must run first: it loads the conveyor's bravitoInfo and
 * remembers the block id. create_bottom_cover then handles each segment index from 0 to 4. For
 * each one, get_length gives its length, get_st_cover_pts turns that into a rectangle outline, the
 * inherited CreateSolidFromPoints makes a solid, and SolidInsert places it using get_transmat.
 * get_length, get_elevation and get_transmat all branch on which ConveyorNames list holds
 * info.Name and on the segment index, so they must stay in step for each segment to land where
 * intended.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using UI_Functions;
using User_Functions;
using Math_Functions;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Acad_Tool
{
    /// <summary>
    /// Every member reads the state that init_conveyor sets. The helpers dereference info without a
    /// null check, so they are only reached after create_bottom_cover's guard has passed.
    /// </summary>
    class BottomCoverCreator:SolidCreator
    {
        /// <summary>
        /// Null when getBravitoInfo finds nothing for the id. That case is what makes
        /// isbesdconveyor false.
        /// </summary>
        bravitoInfo info;
        /// <summary>
        /// Defaults to false, so calling create_bottom_cover before init_conveyor returns false
        /// without touching info.
        /// </summary>
        bool isbesdconveyor;
        /// <summary>
        /// The block whose BlockTransform anchors every segment in get_transmat.
        /// </summary>
        ObjectId conv_id;
        public void init_conveyor(ObjectId id)
        {
            info = bravitoInfo.getBravitoInfo(id);
            conv_id = id;
            if (info != null) isbesdconveyor = true; else isbesdconveyor = false;  
        }
        public bool create_bottom_cover()
        {
            if (!isbesdconveyor) return false;
            // Segment indexes that a conveyor family does not use get length 0 from get_length,
            // and therefore an empty point list.
            List<Tuple<Point2d, double>> pts1 = get_st_cover_pts(get_length(0),info.Width);
            List<Tuple<Point2d, double>> pts2 = get_st_cover_pts(get_length(1),info.Width);
            List<Tuple<Point2d, double>> pts3 = get_st_cover_pts(get_length(2),info.Width);
            List<Tuple<Point2d, double>> pts4 = get_st_cover_pts(get_length(3),info.Width);
            List<Tuple<Point2d, double>> pts5 = get_st_cover_pts(get_length(4),info.Width);

            // Solids are null-checked before insertion, so a segment whose solid was not created
            // is skipped and the others still go in.
            Solid3d sld1 = CreateSolidFromPoints(1, pts1);
            Solid3d sld2 = CreateSolidFromPoints(1, pts2);
            Solid3d sld3 = CreateSolidFromPoints(1, pts3);
            Solid3d sld4 = CreateSolidFromPoints(1, pts4);
            Solid3d sld5 = CreateSolidFromPoints(1, pts5);

            Solid3d[] sld = { sld1, sld2, sld3, sld4, sld5 };
            for (int i = 0; i < sld.Length; i++)
            {
                if (sld[i] != null)
                {
                    // The same index is passed on, so get_transmat takes the branch that matches
                    // the length get_length chose for this solid.
                    SolidInsert(sld[i], get_transmat(conv_id, i));
                }
            }
            // Returns true once the conveyor was recognised, even if no solid was inserted.
            return true;
        }
        /// <summary>
        /// Builds the result as BlockTransform × segment offset/rotation × elevation using
        /// PostMultiplyBy. A point of the outline is therefore first dropped by the elevation, then
        /// shifted and tilted along the conveyor, and finally carried into the drawing by the block
        /// transform.
        /// </summary>
        Matrix3d get_transmat(ObjectId thisid, int segmentindex)
        {
            Matrix3d transmat = Matrix3d.Identity;

            // This displacement is the rightmost factor, so it acts first. On a tilted segment the
            // drop therefore tilts with the segment instead of staying vertical.
            Matrix3d trans_elevation = Matrix3d.Displacement(new Vector3d(0, 0, get_elevation(segmentindex)));

            BlockReference thisent;
            // Only the block's transform is read here, in a short transaction of its own.
            using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                thisent = tr.GetObject(thisid, OpenMode.ForRead) as BlockReference;
                // If the id does not resolve to a BlockReference, the identity is returned with no
                // elevation or segment offset.
                if (thisent == null) return transmat;
                transmat = thisent.BlockTransform;
                tr.Commit();
            }

            // Determine the speicial transmatrix according to the conveyor_model_name and segment index
            if (ConveyorNames.girder166_headdrive().Contains(info.Name) && segmentindex == 0)
            {
                // Pairs with get_length's L − 213, so the cover spans 106.5 to L − 106.5. For L =
                // 3000 that is 106.5 to 2893.5.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(106.5, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.girder255_headdrive().Contains(info.Name) && segmentindex == 0)
            {
                // Pairs with get_length's L − 290, so the cover spans 145 to L − 145.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(145, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.girder255_enddrive().Contains(info.Name) && segmentindex == 0)
            {
                // Segment 0 runs from 106.5 for L − 106.5 − 1100, so it ends at L − 1100.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(106.5, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.girder255_enddrive().Contains(info.Name) && segmentindex == 1)
            {
                // Starts at L − 1100, where segment 0 ends. With length 955 it ends at L − 145.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(info.Length - 1100, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 0)
            {
                // Centre drive example with L = 6000 and MotorPlacement = 200: segment 0 spans
                // 106.5 to 3550.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(106.5, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 1)
            {
                // Starts at L − 750 − M − 1500, which is 3550 in the example, where segment 0
                // ends. With length 1499 it ends at 5049.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(info.Length - 750 - info.MotorPlacement - 1500, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 2)
            {
                // Starts at L − 750 − M, which is 5050 in the example, one unit past segment 1.
                // With length 843.5 it ends at 5893.5, which is L − 106.5.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(info.Length - 750 - info.MotorPlacement, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 0)
            {
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(106.5, 0, 0));
                // A rotation about −Y tilts +X toward +Z for a positive angle. Because the
                // rotation sits left of the shift in the product, the 106.5 offset is measured
                // along the tilted axis.
                Matrix3d trans_rot = Matrix3d.Rotation(Unit_Handler.deg_to_rad(info.Slope), new Vector3d(0, -1, 0), new Point3d(0, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_rot);
                t1 = t1.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 1)
            {
                // d is the distance up the slope. The shift is (d·cos s, d·sin s) plus (cos s/2,
                // sin s/2) in the block's X–Z plane.
                double slop = Unit_Handler.deg_to_rad(info.Slope); double d = info.StartStation + info.AdjustSlopeLength;
                double shiftx = d * Math.Cos(slop) + Math.Cos(slop / 2), shifty = d * Math.Sin(slop) + Math.Sin(slop / 2);
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, shifty));
                // This segment is tilted by half the slope. The rotation sits right of the shift,
                // so the segment is tilted about its own start before being moved, and the shift
                // itself is not rotated.
                Matrix3d trans_rot = Matrix3d.Rotation(slop / 2, new Vector3d(0, -1, 0), new Point3d(0, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                t1 = t1.PostMultiplyBy(trans_rot);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 2)
            {
                // 2R·sin(s/2) is the chord of an arc of radius R over angle s. For R = 1000 and s
                // = 10° it is about 174.3. The start point is b along the slope, then the chord
                // along the half-slope direction, then XtraBendLengthHorizontal in X. No rotation
                // is applied, so this segment lies flat.
                double slop = Unit_Handler.deg_to_rad(info.Slope); double bendlenf = info.Radius * 2 * Math.Sin(slop / 2);
                double b = info.StartStation + info.AdjustSlopeLength + info.XtraBendLengthElevation;
                double shiftx = (b * Math.Cos(slop) + Math.Cos(slop / 2) * bendlenf) + info.XtraBendLengthHorizontal;
                double shifty = b * Math.Sin(slop) + Math.Sin(slop / 2) * bendlenf;
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, shifty));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 3)
            {
                double slop = Unit_Handler.deg_to_rad(info.Slope); double bendlenf = info.Radius * 2 * Math.Sin(slop / 2);
                double b = info.StartStation + info.AdjustSlopeLength + info.XtraBendLengthElevation;
                // Placed AdjustHorizontalLength − MotorPlacement past segment 2's start. Segment
                // 2's length is one less than that, which leaves a one-unit gap.
                double shiftx = (b * Math.Cos(slop) + Math.Cos(slop / 2) * bendlenf) + info.XtraBendLengthHorizontal + info.AdjustHorizontalLength - info.MotorPlacement;
                double shifty = b * Math.Sin(slop) + Math.Sin(slop / 2) * bendlenf;
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, shifty));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 4)
            {
                double slop = Unit_Handler.deg_to_rad(info.Slope); double bendlenf = info.Radius * 2 * Math.Sin(slop / 2);
                double b = info.StartStation + info.AdjustSlopeLength + info.XtraBendLengthElevation;
                // Placed AdjustHorizontalLength + FixedHorizontalLength past segment 2's start,
                // also flat.
                double shiftx = (b * Math.Cos(slop) + Math.Cos(slop / 2) * bendlenf) + info.XtraBendLengthHorizontal + info.AdjustHorizontalLength + info.FixedHorizontalLength;
                double shifty = b * Math.Sin(slop) + Math.Sin(slop / 2) * bendlenf;
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, shifty));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 0)
            {
                // Segment 0 lies flat from 106.5, with length StartStation +
                // AdjustHorizontalLength − 106.5. It ends where segment 1 starts.
                Matrix3d trans_xtra = Matrix3d.Displacement(new Vector3d(106.5, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_xtra);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 1)
            {
                double slop = Unit_Handler.deg_to_rad(info.Slope);
                double shiftx = info.StartStation + info.AdjustHorizontalLength;
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, 0));
                // Segment 1 starts at StartStation + AdjustHorizontalLength and is tilted by half
                // the slope about its own start.
                Matrix3d trans_rot = Matrix3d.Rotation(slop / 2, new Vector3d(0, -1, 0), new Point3d(0, 0, 0));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                t1 = t1.PostMultiplyBy(trans_rot);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 2)
            {
                double slop = Unit_Handler.deg_to_rad(info.Slope);
                // The chord is negated here, so its sign follows the opposite sign of Slope.
                double bendlenf = -info.Radius * 2 * Math.Sin(slop / 2);
                double pint_on_slope = info.StartStation + info.AdjustHorizontalLength + info.XtraBendLengthHorizontal;
                double shiftx = pint_on_slope + Math.Cos(slop / 2) * (bendlenf + info.XtraBendLengthElevation);
                double shifty = Math.Sin(slop / 2) * bendlenf + Math.Sin(slop) * (info.XtraBendLengthElevation);
                // This rotation is by the full slope and acts before the shift, so segments 2 to 4
                // lie along the slope.
                Matrix3d trans_rotate = Matrix3d.Rotation(slop, new Vector3d(0, -1, 0), new Point3d(0, 0, 0));
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, shifty));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                t1 = t1.PostMultiplyBy(trans_rotate);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 3)
            {
                double slop = Unit_Handler.deg_to_rad(info.Slope);
                double bendlenf = -info.Radius * 2 * Math.Sin(slop / 2);
                double pint_on_slope = info.StartStation + info.AdjustHorizontalLength + info.XtraBendLengthHorizontal;
                // Measured XtraBendLengthElevation + AdjustSlopeLength − MotorPlacement along the
                // slope. Segment 2's length is AdjustSlopeLength − MotorPlacement − 1.
                double shiftx = pint_on_slope + Math.Cos(slop / 2) * (bendlenf) + Math.Cos(slop) * (info.XtraBendLengthElevation + info.AdjustSlopeLength - info.MotorPlacement);
                double shifty = Math.Sin(slop / 2) * bendlenf + (info.XtraBendLengthElevation + info.AdjustSlopeLength - info.MotorPlacement) * Math.Sin(slop);
                Matrix3d trans_rotate = Matrix3d.Rotation(slop, new Vector3d(0, -1, 0), new Point3d(0, 0, 0));
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, shifty));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                t1 = t1.PostMultiplyBy(trans_rotate);
                return t1.PostMultiplyBy(trans_elevation);
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 4)
            {
                double slop = Unit_Handler.deg_to_rad(info.Slope);
                double bendlenf = -info.Radius * 2 * Math.Sin(slop / 2);
                double pint_on_slope = info.StartStation + info.AdjustHorizontalLength + info.XtraBendLengthHorizontal;
                // Same as segment 3, but with + FixedSlopeLength in place of − MotorPlacement.
                double shiftx = pint_on_slope + Math.Cos(slop / 2) * (bendlenf) + (info.XtraBendLengthElevation + info.AdjustSlopeLength + info.FixedSlopeLength) * Math.Cos(slop);
                double shifty = Math.Sin(slop / 2) * bendlenf + Math.Sin(slop) * (info.XtraBendLengthElevation + info.AdjustSlopeLength + info.FixedSlopeLength);
                Matrix3d trans_rotate = Matrix3d.Rotation(slop, new Vector3d(0, -1, 0), new Point3d(0, 0, 0));
                Matrix3d trans_shift = Matrix3d.Displacement(new Vector3d(shiftx, 0, shifty));
                Matrix3d t1 = transmat.PostMultiplyBy(trans_shift);
                t1 = t1.PostMultiplyBy(trans_rotate);
                return t1.PostMultiplyBy(trans_elevation);
            }
            // No branch matched, so the identity is returned, not the block transform. The
            // conditions mirror get_length's, so these segments get length 0 and an empty outline.
            return Matrix3d.Identity;
        }
        /// <summary>
        /// Returns the length along the segment's own X axis. Branches are tried in order and the
        /// first match wins, so a name found in several lists takes the earliest.
        /// </summary>
        double get_length(int segmentindex)
        {
            if (ConveyorNames.girder166_headdrive().Contains(info.Name) && segmentindex == 0)
            {
                return info.Length - 213;
            }
            else if (ConveyorNames.girder255_headdrive().Contains(info.Name) && segmentindex == 0)
            {
                return info.Length - 290;
            }
            else if (ConveyorNames.girder255_enddrive().Contains(info.Name) && segmentindex == 0)
            {
                return info.Length - 106.5-1100;
            }
            else if (ConveyorNames.girder255_enddrive().Contains(info.Name) && segmentindex == 1)
            {
                return 955;
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 0)
            {
                // With L = 6000 and M = 200 this gives 6000 − 106.5 − 2450 = 3443.5.
                return info.Length - 106.5 - (750 + info.MotorPlacement + 1500);
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 1)
            {
                // One less than the 1500 gap left in segment 0's length. This leaves a one-unit
                // gap before segment 2.
                return 1499;
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 2)
            {
                return 750 + info.MotorPlacement - 106.5;
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 0)
            {
                // Measured along the tilted axis from the 106.5 offset that get_transmat applies.
                return 750 + info.AdjustSlopeLength - 106.5;
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 1)
            {
                double slope = Unit_Handler.deg_to_rad(info.Slope);
                double bendlenf = info.Radius * 2 * Math.Sin(slope / 2);
                // The elevation and horizontal extras are divided by cos(s/2) and added to the
                // chord. With R = 1000, s = 10° and no extras the result is about 174.3.
                bendlenf += (info.XtraBendLengthElevation + info.XtraBendLengthHorizontal) / Math.Cos(slope / 2);
                return bendlenf;
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 2)
            {
                // One less than the X offset between segments 2 and 3 in get_transmat.
                return info.AdjustHorizontalLength - info.MotorPlacement - 1;
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 3)
            {
                return 1499;
            }
            else if (ConveyorNames.noseover_types_incline().Contains(info.Name) && segmentindex == 4)
            {
                return 750 + info.MotorPlacement - 106.5;
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 0)
            {
                return info.StartStation + info.AdjustHorizontalLength - 106.5;
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 1)
            {
                // Math.Abs keeps the chord positive for a negative slope. The incline branch does
                // not take the absolute value.
                double slop = Math.Abs(Unit_Handler.deg_to_rad(info.Slope));
                double bendlenf = info.Radius * 2 * Math.Sin(slop / 2);
                bendlenf += (info.XtraBendLengthElevation + info.XtraBendLengthHorizontal) / Math.Cos(slop / 2);
                return bendlenf;
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 2)
            {
                // One less than the slope distance that separates segment 3's placement.
                return info.AdjustSlopeLength - info.MotorPlacement-1;
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 3)
            {
                return 1499;
            }
            else if (ConveyorNames.noseover_types_decline().Contains(info.Name) && segmentindex == 4)
            {
                return 750 + info.MotorPlacement - 106.5;
            }
            else
                return 0;
        }
        /// <summary>
        /// Gives the Z drop applied in each segment's own frame. The girder166 branch ignores the
        /// index, so every segment gets −167. girder255_headdrive sets only segment 0, and anything
        /// unmatched gets 0.
        /// </summary>
        double get_elevation(int segmentindex)
        {
            if (ConveyorNames.girder166_headdrive().Contains(info.Name))
            {
                return -167; 
            }
            else if (ConveyorNames.girder255_headdrive().Contains(info.Name)&& segmentindex==0)
            {
                return -256;
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 0)
            {
                return -167;
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 1)
            {
                return -351;
            }
            else if (ConveyorNames.straight_centerdrive().Contains(info.Name) && segmentindex == 2)
            {
                return -167;
            }
            else if (ConveyorNames.girder255_enddrive().Contains(info.Name) && segmentindex == 0)
            {
                return -167;
            }
            else if (ConveyorNames.girder255_enddrive().Contains(info.Name) && segmentindex == 1)
            {
                return -241;
            }
            else if (ConveyorNames.noseover_types().Contains(info.Name) && segmentindex == 0)
            {
                // Nose-over conveyors are matched here through ConveyorNames.noseover_types, not
                // the incline and decline lists used elsewhere. Segment 3 gets −351 and the others
                // get −167.
                return -167;
            }
            else if (ConveyorNames.noseover_types().Contains(info.Name) && segmentindex == 1)
            {
                return -167;
            }
            else if (ConveyorNames.noseover_types().Contains(info.Name) && segmentindex == 2)
            {
                return -167;
            }
            else if (ConveyorNames.noseover_types().Contains(info.Name) && segmentindex == 3)
            {
                return -351;
            }
            else if (ConveyorNames.noseover_types().Contains(info.Name) && segmentindex == 4)
            {
                return -167;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Builds a rectangle starting at the origin, centred on the X axis and extending length
        /// along +X.
        /// </summary>
        List<Tuple<Point2d, double>> get_st_cover_pts(double length, double conv_width)
        {
            List<Tuple<Point2d, double>> pts = new List<Tuple<Point2d, double>>();
            // Outlines shorter than 10 come back empty, which includes the 0 that get_length
            // returns for unused segments.
            if (length < 10) return pts;
            // Adds 13 on each side. For a width of 600 this gives 626, so y runs from −313 to 313.
            double width2 = conv_width + 26;
            Point2d pts1 = new Point2d(0, -width2 / 2);
            Point2d pts2 = pts1.Add(new Vector2d(0, width2));
            Point2d pts3 = pts2.Add(new Vector2d(length, 0));
            Point2d pts4 = pts3.Add(new Vector2d(0, -width2));

            // Vertices go (0,−w/2), (0,w/2), (L,w/2), (L,−w/2), which is clockwise seen from +Z.
            // Each vertex is paired with 0.
            pts.Add(new Tuple<Point2d, double>(pts1, 0));
            pts.Add(new Tuple<Point2d, double>(pts2, 0));
            pts.Add(new Tuple<Point2d, double>(pts3, 0));
            pts.Add(new Tuple<Point2d, double>(pts4, 0));

            return pts;
        }
    }
}
