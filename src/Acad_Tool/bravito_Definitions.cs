/*
 * Reads conveyor data stored as UTF-8 byte chunks in an Xrecord under a block's extension
 * dictionary, and turns it into pulley points in world coordinates. getBravitoInfo fetches the
 * record through GetXrecord, joins the chunks into text and passes it to regenXML. regenXML pulls
 * out the needed elements with regular expressions and builds a flat XML document, which
 * XmlSerializer turns into a bravitoInfo. The find_cp4/find_cp2 methods call getBravitoInfo and
 * compute a point in block-local coordinates, with X along the conveyor and Z vertical. They then
 * map that point into the drawing with the block's transformation matrix.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.IO;
namespace Acad_Tool
{
    /// <summary>
    /// bravito database factory
    /// </summary>
    public class bravitoInfo
    {
        /// <summary>
        /// Extension-dictionary key checked first by getBravitoInfo; HasBravitoRecord looks only
        /// for this key, not for the BB variant.
        /// </summary>
        public static string bravito_key = "Bravito_Conveyor_Data";
        [XmlElement("Name")]
        public string Name { get; set; }
        [XmlElement("Length")]
        public double Length { get; set; }
        [XmlElement("MotorSide")]
        public string MotorSide { get; set; }
        [XmlElement("MotorPlacement")]
        public double MotorPlacement { get; set; }
        [XmlElement("Radius")]
        public double Radius { get; set; }
        [XmlElement("Angle")]
        public double Angle { get; set; }
        [XmlElement("BravitoType")]
        public string BravitoType { get; set; }
        [XmlElement("CurveDirection")]
        public string CurveDirection { get; set; }
        [XmlElement("Encoder")]
        public string Encoder { get; set; }
        [XmlElement("BottomCover")]
        public string BottomCover { get; set; }
        [XmlElement("EndStation")]
        public int EndStation { get; set; }
        [XmlElement("StartStation")]
        public int StartStation { get; set; }
        [XmlElement("FixedHorizontalLength")]
        public double FixedHorizontalLength { get; set; }
        [XmlElement("AdjustSlopeLength")]
        public double AdjustSlopeLength { get; set; }
        [XmlElement("AdjustHorizontalLength")]
        public double AdjustHorizontalLength { get; set; }
        [XmlElement("FixedSlopeLength")]
        public double FixedSlopeLength { get; set; }
        [XmlElement("XtraBendLengthElevation")]
        public int XtraBendLengthElevation { get; set; }
        [XmlElement("XtraBendLengthHorizontal")]
        public int XtraBendLengthHorizontal { get; set; }
        [XmlElement("Slope")]
        public int Slope { get; set; }
        [XmlElement("Elevation")]
        public double Elevation { get; set; }
        [XmlElement("Width")]
        public double Width { get; set; }
        [XmlElement("SideGuardHeightLeft")]
        public double SideGuardHeightLeft { get; set; }
        [XmlElement("SideGuardHeightRight")]
        public double SideGuardHeightRight { get; set; }
        [XmlElement("Head")]
        public double Head { get; set; }  
        [XmlElement("Tail")]
        public double Tail { get; set; }  
        /// <summary>
        /// Has no XmlElement mapping and regenXML never emits it, so it stays null after
        /// deserialization until getBravitoInfo sets it to the raw joined text.
        /// </summary>
        public string FullXML { get; set; }
        /// <summary>
        /// get the bravito xml data, supports both the straight and decline
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bravitoInfo getBravitoInfo(ObjectId id)
        {
            ResultBuffer data = null;
            // Both keys are read; when both records exist the Bravito_Conveyor_Data one wins, and
            // null is returned only when neither exists.
            ResultBuffer bravito_type = GetXrecord(id, bravito_key);
            ResultBuffer bb_type = GetXrecord(id, "Bravito_BBConveyor_Data");
            if (bravito_type == null && bb_type == null) { return null; }
            data = bravito_type == null ? bb_type : bravito_type;

            TypedValue[] values = data.AsArray();
            string raw = "";
            // Every TypedValue is cast to byte[] and the chunks are joined in buffer order, so a
            // value of any other type throws InvalidCastException here.
            for (int j = 0; j < values.Length; j++)
            {
                byte[] b = (byte[])values[j].Value;
                raw += Encoding.UTF8.GetString(b);
            }
            // Element names copied into the rebuilt XML in this order; any name absent from the
            // raw text is skipped and its property keeps its default (0 for numbers, null for
            // strings).
            List<string> atts_to_parse = new List<string>()
            {
                // all
                "Name","Length",

                // conveyor straight
                "MotorPlacement","MotorSide",

                // curved
                "Radius","Angle","CurveDirection",

                // nose over

                // nose over start
                "EndStation","StartStation","FixedHorizontalLength","FixedSlopeLength",
                // nose over curved
                "XtraBendLengthElevation","XtraBendLengthHorizontal",
                // nose over end
                "Slope","AdjustHorizontalLength","AdjustSlopeLength","Elevation","Width","SideGuardHeightLeft","SideGuardHeightRight",
                "Head","Tail",

                "Encoder","BottomCover"
            };
            // Must equal the class name, because XmlSerializer without an XmlRoot attribute
            // expects the root element to be named after the type.
            string bravito_type_root = "bravitoInfo";
            string xml_string = regenXML(raw, bravito_type_root, atts_to_parse.ToArray());

            XmlSerializer serializer = new XmlSerializer(typeof(bravitoInfo));
            bravitoInfo result;
            using (TextReader reader = new StringReader(xml_string))
            {
                // Throws InvalidOperationException if the rebuilt text is not well-formed or a
                // value does not parse as its property type, for example a decimal in an int field
                // like Slope.
                result = (bravitoInfo)serializer.Deserialize(reader);
            }

            result.FullXML = raw;
            // Stored Head/Tail values are replaced for nose-over names; if a name were in both
            // lists, the decline values (145/145) win because they are applied last.
            var noseover_incline = ConveyorNames.noseover_types_incline().Contains(result.Name);
            var noseover_decline = ConveyorNames.noseover_types_decline().Contains(result.Name);
            if (noseover_incline)
            {
                result.Head = 145;
                result.Tail = 165;
            }
            if (noseover_decline)
            {
                result.Head = 145;
                result.Tail = 145;
            }
            return result;
        }
        /// <summary>
        /// Builds `&lt;root&gt;&lt;BravitoType&gt;…&lt;/BravitoType&gt;` followed by the matched
        /// elements and `&lt;/root&gt;` from the raw text, without parsing the raw XML itself.
        /// </summary>
        static string regenXML(string raw,string root, string[] atts)
        {
            string xml_string = "";
            string root_if = "";
            string children = "";

            // Captures the value of the first i:type="…" attribute in the text; with no such
            // attribute Match.Value is empty, giving an empty BravitoType.
            var x = new Regex("(?<=i:type=\")(.*?)(?=\")");
            children += string.Format("<BravitoType>{0}</BravitoType>", x.Match(raw).Value);

            for (int i = 0; i < atts.Length; i++)
            {
                // Lazy match takes only the first occurrence of each element, and '.' does not
                // cross newlines, so an element whose content spans lines is not picked up. For
                // example, raw text containing `<Length>1200</Length>` adds exactly that element.
                Regex pattern = new Regex(string.Format("<{0}>.*?</{0}>", atts[i]));
                if (pattern.IsMatch(raw))
                {
                    string match = pattern.Match(raw).Value;
                    children += match;
                }
            }
            // Removes whitespace between tags, including the spaces just added around the
            // children.
            xml_string = string.Format("<{0}> {1} </{0}>", root, children);
            xml_string = Regex.Replace(xml_string, @">\s+<", "><");
            // root_if is empty, so nothing is prefixed.
            xml_string = root_if + xml_string;
            return xml_string;
        }
        /// <summary>
        /// get xrecord of an entity 
        /// use for identify if an entity is a conveyor with specified name
        /// </summary>
        /// <param name="id"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        static ResultBuffer GetXrecord(ObjectId id, string key)
        {
            // Always reads the active document's database, so the id must belong to that drawing.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            ResultBuffer rbuffer = new ResultBuffer();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                Xrecord xRecord = null;
                // A non-entity id gives null from the 'as' cast, and the method returns null.
                Entity entity = trans.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity != null)
                {
                    // Get the extension dictionary
                    try
                    {
                        // An entity without an extension dictionary yields ObjectId.Null, and the
                        // GetObject call throws; the catch turns that into null.
                        ObjectId extId = entity.ExtensionDictionary;
                        DBDictionary extDict = (DBDictionary)trans.GetObject(extId, OpenMode.ForRead);
                        if (extDict == null) { return null; }
                        // DBDictionary.GetAt throws when the key is missing, which the catch also
                        // turns into null. The transaction is never committed, so disposing it
                        // aborts it; nothing is written because everything is opened for read.
                        ObjectId recordId = extDict.GetAt(key);
                        if (recordId == ObjectId.Null) { return null; }
                        xRecord = (Xrecord)trans.GetObject(recordId, OpenMode.ForRead);
                        return xRecord.Data;
                    }
                    catch { return null; }
                }
                return null;
            }
        }
        /// <summary>
        /// Returns true only when the entity's extension dictionary contains bravito_key; any
        /// exception, such as a missing dictionary, gives false.
        /// </summary>
        public static bool HasBravitoRecord(ObjectId id)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            try
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    Entity entity = trans.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null) { return false; }
                    ObjectId extId = entity.ExtensionDictionary;
                    DBDictionary extDict = (DBDictionary)trans.GetObject(extId, OpenMode.ForRead);
                    {
                        if (extDict == null) return false;
                        if (extDict.Contains(bravito_key)) { trans.Commit(); return true; }
                        trans.Commit();
                        return false;
                    }
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

    }
    /// <summary>
    /// Computes the two pulley points (cp4 at the start, cp2 at the far end) of a Bravito block
    /// reference; each method returns null when the id is null, is not an INSERT, has no record,
    /// has an unhandled BravitoType or has no transformation matrix.
    /// </summary>
    public static class bravitoHandler
    {
        public static Point3d? find_cp4_pulley_point(ObjectId id)
        {
            Point3d? new_point = null;
            if (id == ObjectId.Null) { return new_point; }
            if (id.ObjectClass.DxfName != "INSERT") { return new_point; }
            // make sure the obejct is bravito conveyoy

            bravitoInfo info = bravitoInfo.getBravitoInfo(id);
            if (info == null) { return new_point; }

            

            // for straight 
            if (info.BravitoType == Bravito_T.ConveyorModelStraight)
            {
                // Local point 86 along the conveyor and 55 below the block origin.
                Point3d org_point = new Point3d(86, 0, -55);
                Matrix3d? block_matrix = Block_Functions.Block_Handler.GetTransformationMatrix(id);
                if (block_matrix == null) { return new_point; }
                new_point = org_point.TransformBy(block_matrix.Value);
            }
            // for decline
            else if (info.BravitoType == Bravito_T.ConveyorModelNoseOver)
            {
                // the straight part will be as follow
                double theta = Math_Functions.Unit_Handler.deg_to_rad(info.Slope);
                // For positive theta the start lies on the sloped run, so the (86, -55) offset is
                // rotated by theta. For example, at 30°: x = 86·0.866 + 55·0.5 ≈ 101.98, y =
                // 86·0.5 − 55·0.866 ≈ −4.63. At theta 0 it reduces to (86, −55).
                if (theta > 0)
                {
                    double x = Math.Cos(theta) * 86 + Math.Sin(theta) * 55;
                    double y = Math.Sin(theta) * 86 - Math.Cos(theta) * 55;
                    Point3d org_point = new Point3d(x, 0, y);
                    Matrix3d? block_matrix = Block_Functions.Block_Handler.GetTransformationMatrix(id);
                    if (block_matrix == null) { return new_point; }
                    new_point = org_point.TransformBy(block_matrix.Value);
                }
                else
                {
                    // Non-positive theta uses the unrotated straight offset, the same as the
                    // straight model.
                    Point3d org_point = new Point3d(86, 0, -55);
                    Matrix3d? block_matrix = Block_Functions.Block_Handler.GetTransformationMatrix(id);
                    if (block_matrix == null) { return new_point; }
                    new_point = org_point.TransformBy(block_matrix.Value);
                }
            }
            return new_point; 
        }
        public static Point3d? find_cp2_pulley_point(ObjectId id)
        {
            Point3d? new_point = null;
            if (id == ObjectId.Null) { return new_point; }
            if (id.ObjectClass.DxfName != "INSERT") { return new_point; }
            // make sure the obejct is bravito conveyoy
            bravitoInfo info = bravitoInfo.getBravitoInfo(id);
            if (info == null) { return new_point; }
            // for straight 
            if (info.BravitoType == Bravito_T.ConveyorModelStraight)
            {
                double length = info.Length;
                // Mirror of cp4: 86 back from the far end Length, 55 below.
                Point3d org_point = new Point3d(length - 86, 0, -55);
                Matrix3d? block_matrix = Block_Functions.Block_Handler.GetTransformationMatrix(id);
                if (block_matrix == null) { return new_point; }
                new_point = org_point.TransformBy(block_matrix.Value);
            }
            // for decline
            else if (info.BravitoType == Bravito_T.ConveyorModelNoseOver)
            {
                // the straight part will be as follow
                double theta = Math_Functions.Unit_Handler.deg_to_rad(info.Slope);
                if (theta > 0)
                {
                    
                    Vector3d relative_distance = new Vector3d(- 86, 0, -55);
                    // Positive theta path: a sloped run of length slope_e at theta, then an arc of
                    // Radius back to level, then a level run slope_h, ending at x = slope_e·cosθ +
                    // R·sinθ + slope_h, y = slope_e·sinθ + R(1−cosθ). For example, θ=30°, R=1000,
                    // slope_e=2000, slope_h=1500 gives (3732, 1134), and the (−86, −55) offset
                    // then gives (3646, 1079).
                    double slope_e = info.StartStation + info.AdjustSlopeLength + info.XtraBendLengthElevation + info.FixedSlopeLength;
                    double slope_h = info.EndStation + info.AdjustHorizontalLength + info.XtraBendLengthHorizontal + info.FixedHorizontalLength;
                    double x_arc = info.Radius * Math.Sin(theta);
                    double y_arc = info.Radius - info.Radius*Math.Cos(theta);
                    double x = slope_e * Math.Cos(theta) + x_arc + slope_h;
                    double y = slope_e * Math.Sin(theta) + y_arc;
                    // The end lies on the level run here, so the pulley offset is applied without
                    // rotation.
                    Point3d org_point = new Point3d(x, 0, y) + relative_distance;
                    Matrix3d? block_matrix = Block_Functions.Block_Handler.GetTransformationMatrix(id);
                    if (block_matrix == null) { return new_point; }
                    new_point = org_point.TransformBy(block_matrix.Value);
                }
                else
                {
                    // For non-positive theta the run-length sums swap StartStation and EndStation
                    // relative to the positive branch.
                    double slope_h = info.StartStation + info.AdjustHorizontalLength + info.XtraBendLengthHorizontal + info.FixedHorizontalLength;
                    double slope_e = info.EndStation + info.AdjustSlopeLength + info.XtraBendLengthElevation + info.FixedSlopeLength;
                    // With θ negative, x_arc = −R·sinθ is positive and y_arc = −R(1−cosθ) is
                    // negative, so the path drops. At θ=0 the end reduces to (slope_e + slope_h,
                    // 0).
                    double x_arc = - info.Radius * Math.Sin(theta);
                    double y_arc = - (info.Radius - info.Radius * Math.Cos(theta));
                    double x = slope_e * Math.Cos(theta) + x_arc + slope_h;
                    double y = slope_e * Math.Sin(theta) + y_arc;
                    Point3d org_point = new Point3d(x, 0, y);

                    // Rotates the (−86, −55) pulley offset by theta, since here the end lies on
                    // the sloped run: x' = −86·cosθ + 55·sinθ, y' = −86·sinθ − 55·cosθ.
                    double offset_x = Math.Sin(theta) * 55 - Math.Cos(theta) * 86;
                    double offset_y = -Math.Sin(theta) * 86 - Math.Cos(theta) * 55;
                    org_point = org_point + new Vector3d(offset_x, 0, offset_y);

                    Matrix3d? block_matrix = Block_Functions.Block_Handler.GetTransformationMatrix(id);
                    if (block_matrix == null) { return new_point; }
                    new_point = org_point.TransformBy(block_matrix.Value);
                }
            }
            return new_point;
        }
    }
}
