/*
 * Holds a fixed set of attribute tag names as static instances that convert implicitly to their
 * tag string, plus helpers that read, overwrite and derive those attributes on block references.
 * updateRefDesc normalizes an AREA_FUNCTION_INDEX value and writes it along with REF_DESC and
 * REFERENCE_DESIGNATION, both built as function + "." + index. syncRefDesc and
 * IndexConveyorBasedOnPrevious feed it values read from blocks, and RapidIndexing walks a chain of
 * connected elements, numbering each one from the element before it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

using Block_Functions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Acad_Tool
{
    /// <summary>
    /// The constructor is protected, so code outside the class or a subclass cannot add tags; the
    /// static properties are the available set.
    /// </summary>
    public class Bravito_Attribute
    {
        //default property for Bravito Attribute

        public static Bravito_Attribute Area_Function { get; } = new Bravito_Attribute("AREA_FUNCTION");
        public static Bravito_Attribute Area_Function_Index { get; } = new Bravito_Attribute("AREA_FUNCTION_INDEX");
        public static Bravito_Attribute Area_Mounting { get; } = new Bravito_Attribute("AREA_MOUNTING");
        public static Bravito_Attribute Area_System { get; } = new Bravito_Attribute("AREA_SYSTEM");
        public static Bravito_Attribute Extra_01 { get; } = new Bravito_Attribute("EXTRA_01");
        public static Bravito_Attribute Extra_02 { get; } = new Bravito_Attribute("EXTRA_02");
        public static Bravito_Attribute Speed { get; } = new Bravito_Attribute("SPEED");
        public static Bravito_Attribute Capacity { get; } = new Bravito_Attribute("CAPACITY_DESIGN");
        public static Bravito_Attribute Ref_Desc { get; } = new Bravito_Attribute("REF_DESC");
        public static Bravito_Attribute Reference_Designation { get; } = new Bravito_Attribute("REFERENCE_DESIGNATION");

        protected readonly string Name;
        protected Bravito_Attribute(string name)
        {
            Name = name;
        }
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Lets an instance be passed wherever a string tag is expected, as in the GetAttribute and
        /// SetAttribute calls below; converting a null instance throws NullReferenceException.
        /// </summary>
        public static implicit operator string(Bravito_Attribute @enum)
        {
            return @enum.Name;
        }
        /// <summary>
        /// Builds a new list on each call holding eight tags; REF_DESC and REFERENCE_DESIGNATION
        /// are not included.
        /// </summary>
        public static List<Bravito_Attribute> getListOfAttributes()
        {
            List<Bravito_Attribute> list = new List<Bravito_Attribute>();

            list.Add(Area_Function);
            list.Add(Area_Function_Index);
            list.Add(Area_Mounting);
            list.Add(Area_System);
            list.Add(Extra_01);
            list.Add(Extra_02);
            list.Add(Speed);
            list.Add(Capacity);

            return list;
        }
        /// <summary>
        /// A non-block id throws InvalidOperationException before the try, so it reaches the
        /// caller. If two attributes share a tag, Dictionary.Add throws; the message is written to
        /// the command line and the entries gathered so far are returned.
        /// </summary>
        public static Dictionary<string, string> GetAttDict(ObjectId id)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            List<Bravito_Attribute> attList = getListOfAttributes();
            if (id.ObjectClass.DxfName != RXClass.GetClass(typeof(BlockReference)).DxfName) throw new InvalidOperationException();
            try
            {
                using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    var selBlk = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    var attCol = selBlk.AttributeCollection;
                    foreach (ObjectId attID in attCol)
                    {
                        var attRef = tr.GetObject(attID, OpenMode.ForRead) as AttributeReference;
                        if (attRef != null)
                        {
                            dict.Add(attRef.Tag, attRef.TextString);
                        }
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception e)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + e.Message);
            }
            return dict;
        }
        /// <summary>
        /// Unlike GetAttDict, a non-block id returns silently. An attribute is opened for write
        /// only if its trimmed tag is a key in attDict; other attributes keep their text, and keys
        /// that match no attribute are ignored.
        /// </summary>
        public static void OverWriteAttDict(ObjectId id , Dictionary<string,string> attDict)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            List<Bravito_Attribute> attList = getListOfAttributes();
            if (id.ObjectClass.DxfName != RXClass.GetClass(typeof(BlockReference)).DxfName) return;
            using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var selBlk = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                var attCol = selBlk.AttributeCollection;
                foreach (ObjectId attID in attCol)
                {
                    var attRef = tr.GetObject(attID, OpenMode.ForRead) as AttributeReference;

                    if (attDict.ContainsKey(attRef.Tag.Trim()))
                    {
                        attRef.UpgradeOpen();
                        attRef.TextString = attDict[attRef.Tag];
                        attRef.DowngradeOpen();
                    }
                }

                tr.Commit();
            }

        }

        /// <summary>
        /// Writes nothing when areaFunctionIndex is null.
        /// </summary>
        public static void updateRefDesc(ObjectId id, string areaFunction, string areaFunctionIndex, bool addPrefix)
        {
            string area_function_index = areaFunctionIndex;
            bool AddPrefix = addPrefix;
            string alpha, num; alpha = null; num = null;

            if (area_function_index == null) return;
            int intTryParseNum;
            //Matches three letters or spaces
            Regex reg = new Regex(@"[A-Z a-z]{3}");

            // A run of three letters or spaces is treated as the index's own letter code. It is
            // kept and the prefix step is skipped, but digit padding still follows the addPrefix
            // argument.
            if (reg.IsMatch(area_function_index))
            {
                alpha = reg.Match(area_function_index).Value;
                AddPrefix = false;
            }

            //if Addprefix is True, the number part is padded to three digits
            if (addPrefix)
            {
                // Only the first digit run is padded: "ABC7" becomes "ABC007", and "7" becomes
                // "007" because a null alpha concatenates as empty. Numbers above 999 keep all
                // their digits, and a run too large for int fails TryParse, which leaves the index
                // unchanged.
                Regex regNum = new Regex(@"[0-9]+");
                if (regNum.IsMatch(area_function_index))
                {
                    num = regNum.Match(area_function_index).Value;
                    bool result = Int32.TryParse(num, out intTryParseNum);
                    if (result)
                    {
                        num = intTryParseNum.ToString("D3");
                        area_function_index = alpha + num;
                    }
                }
            }
            if (AddPrefix)
            {
                // Reached only when addPrefix was true and no letter code was found; a non-blank
                // conveyor prefix is simply prepended to the index.
                string prefix = bgFunction.GetConveyorPrefix(id);
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    area_function_index = prefix + area_function_index;
                }
                else
                {
                    // Otherwise the block's current AREA_FUNCTION_INDEX serves as a template in
                    // which every digit run is replaced, so "XYZ012" with new index "007" becomes
                    // "XYZ007". A null current value ends the method before any write, and a value
                    // without digits leaves the index as it is.
                    string preFix = Block_Functions.Block_Handler.GetAttribute(id, Area_Function_Index);
                    if (preFix == null) return;

                    Regex regNum = new Regex(@"[0-9]+");
                    if (regNum.IsMatch(preFix))
                    {
                        try
                        {
                            area_function_index = Regex.Replace(preFix, @"[0-9]+", area_function_index, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(0.5));
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                        }
                        
                    }

                }
            }
            // Both designation attributes get the same value, e.g. areaFunction "F1" with index
            // "XYZ007" gives "F1.XYZ007".
            Block_Functions.Attribute_Handler.SetAttribute(id, Area_Function_Index, area_function_index);
            Block_Functions.Attribute_Handler.SetAttribute(id, Ref_Desc, areaFunction + "." + area_function_index);
            Block_Functions.Attribute_Handler.SetAttribute(id, Reference_Designation, areaFunction + "." + area_function_index);
        }

        /// <summary>
        /// With addPrefix false, the stored index is copied unchanged and a null value concatenates
        /// as empty ("F1."). With addPrefix true, updateRefDesc may rewrite the index first, and it
        /// writes nothing when the index is null.
        /// </summary>
        public static void syncRefDesc(ObjectId id, bool addPrefix)
        {
            string area_function = Block_Functions.Block_Handler.GetAttribute(id, Bravito_Attribute.Area_Function);
            string area_function_index = Block_Functions.Block_Handler.GetAttribute(id, Bravito_Attribute.Area_Function_Index);
            if (addPrefix)
            {
                updateRefDesc(id, area_function, area_function_index, addPrefix);
            }
            else
            {
                Block_Functions.Attribute_Handler.SetAttribute(id, Bravito_Attribute.Ref_Desc, area_function + "." + area_function_index);
                Block_Functions.Attribute_Handler.SetAttribute(id, Bravito_Attribute.Reference_Designation, area_function + "." + area_function_index);
            }
        }

        /// <summary>
        /// GetCP4 and GetCP2 differ only in which BB_Parser point they return; when parseBB fails
        /// they return false and pt stays (0,0,0).
        /// </summary>
        public static bool GetCP4(ObjectId blkRefId, out Point3d pt)
        {
            pt = new Point3d();
            BB_Parser parser = new BB_Parser();
            if (!parser.parseBB(blkRefId)) return false;

            pt = parser.cp4;
            return true;
        }
        public static bool GetCP2(ObjectId blkRefId, out Point3d pt)
        {
            pt = new Point3d();
            BB_Parser parser = new BB_Parser();
            if (!parser.parseBB(blkRefId)) return false;

            pt = parser.cp2;
            return true;

        }
        /// <summary>
        /// Each element, in the order bgFunction.FindConnectedCPElements returns them, is numbered
        /// from the one before it, the first from id itself: with stepNum 1 and id at "005", the
        /// digits become 006, 007, 008. Returns null if the search returns null or an AutoCAD
        /// runtime exception is caught.
        /// </summary>
        public static List<ObjectId> RapidIndexing(ObjectId id, int stepNum)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                var connectedElements= bgFunction.FindConnectedCPElements(id, 80d);
                if (connectedElements == null) return null;

                //loop through
                var prevId = id; 
                foreach (var v in connectedElements)
                {
                    IndexConveyorBasedOnPrevious(v, prevId, stepNum);
                    prevId = v;
                }
                return connectedElements;
            }
            catch(Autodesk.AutoCAD.Runtime.Exception e)
            {
                ed.WriteMessage("\n" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns false without writing when thisId is null or the previous index has no digits.
        /// The first digit run of the previous index plus stepNum is padded to three digits, so
        /// "ABC007" with step 1 gives "008", and a negative result gives "-001".
        /// </summary>
        public static bool IndexConveyorBasedOnPrevious(ObjectId thisId, ObjectId preId, int stepNum)
        {
            string preFixedText = Block_Functions.Block_Handler.GetAttribute(preId, Bravito_Attribute.Area_Function);
            string preNum = Block_Functions.Block_Handler.GetAttribute(preId, Bravito_Attribute.Area_Function_Index);
            string thisOrigin = Block_Functions.Block_Handler.GetAttribute(thisId, Bravito_Attribute.Area_Function_Index);
            //change attributes 

            if (thisId == ObjectId.Null) return false;
            string num;
            int intTryParseNum;
            Regex regNum = new Regex(@"[0-9]+");
            if (preNum == null || !regNum.IsMatch(preNum)) return false;

            num = regNum.Match(preNum).Value;
            // The TryParse result is not checked; a run too large for int leaves 0, so the new
            // number equals stepNum.
            bool result = Int32.TryParse(num, out intTryParseNum);
            intTryParseNum = intTryParseNum + stepNum;
            num = intTryParseNum.ToString("D3");

            //Reuse the same char as the current ID
            Regex reg = new Regex(@"[A-Z a-z]{3}");
            // The letter code is taken from this block's own current index rather than the
            // previous block's; without one the index is digits only.
            string sign = "";
            if (thisOrigin != null && reg.IsMatch(thisOrigin))
            {
                sign = reg.Match(thisOrigin).Value;
            }
            Block_Functions.Attribute_Handler.SetAttribute(thisId, Bravito_Attribute.Area_Function, preFixedText);
            Block_Functions.Attribute_Handler.SetAttribute(thisId, Bravito_Attribute.Area_Function_Index, sign + num);
            // Only the digits are passed. When no conveyor prefix is found, updateRefDesc uses the
            // index written just above as its template, so "XYZ" + "008" stays "XYZ008". A
            // non-blank conveyor prefix replaces the letter code instead.
            updateRefDesc(thisId, preFixedText, num, true);
            return true;
        }


    }
}
