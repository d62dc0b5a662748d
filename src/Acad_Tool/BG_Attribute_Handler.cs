/*
 * Writes two optional 3D points and a slope as text into a block reference's attributes. Each
 * write goes through Attribute_Handler.SetAttribute, so tags the block lacks are skipped silently.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;

namespace Acad_Tool
{
    public static class BG_Attribute_Handler
    {
        public static void fillCPX(ObjectId id, Point3d? cp4, Point3d? cp2, double slope, double reference)
        {
            FillPoint(id, "CP_4", cp4, reference);
            FillPoint(id, "CP_2", cp2, reference);
            string text = slope >= 0 ? String.Format("A = +{0:0.0}", slope) : String.Format("A = -{0:0.0}", -slope);
            Attribute_Handler.SetAttribute(id, "MODULE_DATA", text);
        }

        private static void FillPoint(ObjectId id, string tag, Point3d? point, double reference)
        {
            if (!point.HasValue)
            {
                return;
            }
            Attribute_Handler.SetAttribute(id, tag, String.Format("{0:0.000}", point.Value.Z / 1000));
            // With Z = 12345 and reference = 10000, the tag gets 12.345 and its _EH twin gets
            // 2.345. A null point leaves both attributes unchanged.
            Attribute_Handler.SetAttribute(id, tag + "_EH", String.Format("{0:0.000}", (point.Value.Z - reference) / 1000));
        }
    }
}
