/*
 * These tests run the attribute and layer commands in an in-process Session, give each command its
 * prompt answers through Run, and then read back layer flags, attribute values and colour indexes.
 * Fixtures come from the shared Drawing helpers (Insert, DefineBlock, Att, Get, H, Hs) and from
 * the local AddLayer, Line and Bravito builders. ATTV and ATE stop before their windows in this
 * runner, so their tests call the same library methods that the command runs after the window. The
 * settings object and the window's check-state method are not referenced directly and are reached
 * by reflection.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Layer_Functions;
using Xunit;
using static Acad_Tool.Tests.Drawing;

namespace Acad_Tool.Tests
{
    // Jobs of src/Acad_Tool/Program.AttributesAndLayers.cs: attribute and layer commands.
    public class AttributeLayerTests
    {
        [Fact]
        public void Alllayon_thaws_and_turns_on_every_layer()
        {
            using (Session s = new Session())
            {
                // Two separate layers are used so that the test checks that both the frozen flag
                // and the off flag are cleared.
                ObjectId frozen = AddLayer(s.Database, "FROZEN", ltr => ltr.IsFrozen = true);
                ObjectId off = AddLayer(s.Database, "OFF", ltr => ltr.IsOff = true);
                // ALLLAYON takes no prompt answers, so only the command name is passed.
                s.Run("ALLLAYON");
                Assert.False(Get<LayerTableRecord>(frozen).IsFrozen);
                Assert.False(Get<LayerTableRecord>(off).IsOff);
            }
        }

        [Fact]
        public void Attv_checks_shown_groups_then_thaws_checked_and_freezes_the_rest()
        {
            using (Session s = new Session())
            {
                // REF_DESC starts thawed and AREA_SYSTEM starts frozen, so the two asserts below
                // show that a group's initial check state follows the freeze state of its ATT_
                // layer.
                ObjectId refDesc = AddLayer(s.Database, "ATT_REF_DESC", ltr => { });
                ObjectId areaSystem = AddLayer(s.Database, "ATT_AREA_SYSTEM", ltr => ltr.IsFrozen = true);
                s.Run("ATTV"); // WPF does not load under Mono: the command stops before its window, changing nothing
                Assert.True(LayerStatus("REF_DESC"));
                Assert.False(LayerStatus("AREA_SYSTEM"));

                // OK with REF_DESC unchecked and AREA_SYSTEM checked, as the command applies it
                Layer_Handler.FreezeLayers(s.Database, new Regex(".*REF_DESC"));
                // The leading .* lets each pattern reach the ATT_ prefixed layer. The result,
                // REF_DESC frozen and AREA_SYSTEM thawed, is the reverse of the starting state.
                Layer_Handler.ThawLayers(s.Database, new Regex(".*AREA_SYSTEM"));
                Assert.True(Get<LayerTableRecord>(refDesc).IsFrozen);
                Assert.False(Get<LayerTableRecord>(areaSystem).IsFrozen);
            }
        }

        [Fact]
        public void Ate_writes_the_edited_values_back_and_rebuilds_ref_desc()
        {
            using (Session s = new Session())
            {
                // Each attribute is given as TAG=value. REF_DESC starts consistent with
                // AREA_FUNCTION F1 and index 001.
                ObjectId b = Insert(s.Database, "EL", Point3d.Origin, 0,
                    "AREA_FUNCTION=F1", "AREA_FUNCTION_INDEX=001", "SPEED=1", "REF_DESC=F1.001");
                // The block is picked by its handle. The window then fails to load, so the steps
                // below replay what OK leaves behind.
                s.Run("ATE", H(b));

                // what the window's OK leaves behind, then the code after the window
                Dictionary<string, string> attDict = Bravito_Attribute.GetAttDict(b);
                // Only attDict is written back below, so the SPEED assert depends on the view
                // model's Attributes editing that same dictionary.
                ATE_ViewModel vm = new ATE_ViewModel(attDict);
                vm.Attributes["AREA_FUNCTION"] = "F2";
                vm.Attributes["SPEED"] = "2";
                Bravito_Attribute.OverWriteAttDict(b, attDict);
                // REF_DESC is rebuilt from the two area attributes. F2 and 001 give F2.001, which
                // the second assert expects.
                Bravito_Attribute.updateRefDesc(b, attDict[Bravito_Attribute.Area_Function], attDict[Bravito_Attribute.Area_Function_Index], false);
                Assert.Equal("2", Att(b, "SPEED"));
                Assert.Equal("F2.001", Att(b, "REF_DESC"));
            }
        }

        [Fact]
        public void Acc_copies_attribute_values_to_the_selected_blocks()
        {
            using (Session s = new Session())
            {
                ObjectId from = Insert(s.Database, "EL", Point3d.Origin, 0, "A=1", "B=2");
                ObjectId to1 = Insert(s.Database, "EL", new Point3d(500, 0, 0), 0, "A=x", "B=y");
                ObjectId to2 = Insert(s.Database, "OTHER", new Point3d(900, 0, 0), 0, "B=z", "C=3");
                // The source is picked first and then the targets as one selection. Only tags
                // present on both blocks are copied: to1 gets A=1 and B=2, and to2 gets B=2 while
                // its C, which the source lacks, stays 3.
                s.Run("ACC", H(from), Hs(to1, to2));
                Assert.Equal(new[] { "1", "2", "2", "3" }, new[] { Att(to1, "A"), Att(to1, "B"), Att(to2, "B"), Att(to2, "C") });
            }
        }

        [Fact]
        public void Atf_copies_the_source_tag_into_the_target_tag()
        {
            using (Session s = new Session())
            {
                ObjectId b = Insert(s.Database, "EL", Point3d.Origin, 0, "SRC=42", "DST=");
                // The prompts come in this order: source tag, target tag, then the blocks. The
                // report counts one transferred attribute for the one block.
                string output = s.Run("ATF", "SRC", "DST", H(b));
                Assert.Equal("42", Att(b, "DST"));
                Assert.Contains("1 attribute(s) transferred.", output);
            }
        }

        [Fact]
        public void Att_prompts_each_bravito_attribute_and_rebuilds_ref_desc()
        {
            using (Session s = new Session())
            {
                ObjectId b = Insert(s.Database, "EL", Point3d.Origin, 0,
                    "AREA_FUNCTION=F1", "AREA_FUNCTION_INDEX=001", "SPEED=1", "REF_DESC=F1.001");
                // The answers are AREA_FUNCTION F2, an empty answer that keeps index 001, and
                // SPEED 3. REF_DESC therefore becomes F2.001.
                s.Run("ATT", H(b), "F2", "", "3");
                Assert.Equal("3", Att(b, "SPEED"));
                Assert.Equal("F2.001", Att(b, "REF_DESC"));
            }
        }

        [Fact]
        public void Attscript_sets_the_attribute_and_refuses_an_unknown_clause()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", Point3d.Origin, 0, "STATUS=new");
                ObjectId b = Insert(s.Database, "EL", new Point3d(500, 0, 0), 0, "STATUS=new");
                // The lowercase keyword and tag still apply, and the value is the rest of the line
                // with its inner space kept.
                s.Run("ATTSCRIPT", Hs(a, b), "set status DONE NOW");
                Assert.Equal("DONE NOW", Att(b, "STATUS"));

                // An unknown clause is reported and nothing is written, so a keeps the value set
                // by the previous run.
                string refused = s.Run("ATTSCRIPT", H(a), "DEL STATUS x");
                Assert.Contains("unknown clause DEL STATUS", refused);
                Assert.Equal("DONE NOW", Att(a, "STATUS"));
            }
        }

        [Fact]
        public void Autoindex_numbers_the_line_from_its_first_conveyor()
        {
            using (Session s = new Session())
            {
                // Properties.Settings.Default is one shared instance, so index_config is set here
                // instead of relying on what an earlier test stored.
                Settings()["index_config"] = "";
                // The first line ends at x 1000, where the second one starts, so the two form one
                // chain.
                ObjectId first = Line(s.Database, new Point3d(0, 0, 0), "AREA_FUNCTION=F1", "AREA_FUNCTION_INDEX=005", "REF_DESC=");
                ObjectId second = Line(s.Database, new Point3d(1000, 0, 0), "AREA_FUNCTION=X", "AREA_FUNCTION_INDEX=000", "REF_DESC=");
                // The step is 5. The first conveyor keeps 005, the next gets 005 + 5 = 010, and
                // its REF_DESC takes the first conveyor's AREA_FUNCTION, giving F1.010.
                string output = s.Run("AUTOINDEX", "5");
                Assert.Contains("1 conveyor line(s) indexed.", output);
                Assert.Equal("005", Att(first, "AREA_FUNCTION_INDEX"));
                Assert.Equal("010", Att(second, "AREA_FUNCTION_INDEX"));
                Assert.Equal("F1.010", Att(second, "REF_DESC"));
            }
        }

        [Fact]
        public void Autoindex_goes_past_a_conveyor_without_an_index_attribute()
        {
            using (Session s = new Session())
            {
                Settings()["index_config"] = "";
                ObjectId first = Line(s.Database, new Point3d(0, 0, 0), "AREA_FUNCTION=F1", "AREA_FUNCTION_INDEX=005", "REF_DESC=");
                // This block definition has AREA_FUNCTION and REF_DESC but no AREA_FUNCTION_INDEX
                // attribute.
                ObjectId def = DefineBlock(s.Database, "BB_NOINDEX", "AREA_FUNCTION", "REF_DESC");
                // The centre line spans 0 to 1000 on the layer the Line helper uses, so the chain
                // runs on through this block.
                Polyline centre = new Polyline { Layer = Layer_Handler.GetLayer(s.Database, "TELROLOR_BLK_DET_Center lines") };
                centre.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                centre.AddVertexAt(1, new Point2d(1000, 0), 0, 0, 0);
                AddTo(def, centre);
                ObjectId second = Insert(s.Database, "BB_NOINDEX", new Point3d(1000, 0, 0), 0, "AREA_FUNCTION=X", "REF_DESC=");
                ObjectId third = Line(s.Database, new Point3d(2000, 0, 0), "AREA_FUNCTION=Y", "AREA_FUNCTION_INDEX=000", "REF_DESC=");
                // The block without an index still takes AREA_FUNCTION F1, while the third
                // conveyor's index stays 000.
                Assert.Contains("1 conveyor line(s) indexed.", s.Run("AUTOINDEX", "5"));
                Assert.Equal("F1", Att(second, "AREA_FUNCTION"));
                Assert.Equal("000", Att(third, "AREA_FUNCTION_INDEX"));
            }
        }

        [Fact]
        public void Attcolor_colours_blocks_by_distinct_attribute_values()
        {
            using (Session s = new Session())
            {
                // a and c differ only in case and a trailing space. Both get colour 1, so the
                // values are compared without case or surrounding space.
                ObjectId a = Insert(s.Database, "EL", Point3d.Origin, 0, "TYPE=Pump");
                ObjectId b = Insert(s.Database, "EL", new Point3d(500, 0, 0), 0, "TYPE=valve");
                ObjectId c = Insert(s.Database, "EL", new Point3d(900, 0, 0), 0, "TYPE=pump ");
                // A block without the TYPE tag ends with colour index 7.
                ObjectId none = Insert(s.Database, "NOTAG", new Point3d(1300, 0, 0));
                s.Run("ATTCOLOR", "TYPE");
                Assert.Equal(new short[] { 1, 3, 1, 7 }, Colors(a, b, c, none));
            }
        }

        [Fact]
        public void Besdcolor_colours_conveyors_by_encoder_and_refuses_other_keywords()
        {
            using (Session s = new Session())
            {
                // Only the Encoder element drives the colour: ENC1 and enc1 share colour 1
                // although their BottomCover values differ.
                ObjectId a = Bravito(s.Database, 0, "<Encoder>ENC1</Encoder><BottomCover>No</BottomCover>");
                ObjectId b = Bravito(s.Database, 500, "<Encoder>ENC2</Encoder><BottomCover>No</BottomCover>");
                ObjectId c = Bravito(s.Database, 900, "<Encoder>enc1</Encoder><BottomCover>Yes</BottomCover>");
                ObjectId plain = Insert(s.Database, "PLAIN", new Point3d(0, 900, 0));
                s.Run("BESDCOLOR", "Encoder");
                Assert.Equal(new short[] { 1, 3, 1, 7 }, Colors(a, b, c, plain));

                // A keyword other than Encoder is refused, and the colours from the first run stay
                // as they were.
                string refused = s.Run("BESDCOLOR", "Speed");
                Assert.Contains("Invalid Options.", refused);
                Assert.Equal(new short[] { 1, 3, 1, 7 }, Colors(a, b, c, plain));
            }
        }

        [Fact]
        public void Attfill_fills_from_the_csv_with_default_row_and_skips_locked_layers()
        {
            string csv = Path.Combine(Path.GetTempPath(), "acad_tool_attfill.csv");
            // The header gives the tags. The P1 row matches by NAME, and the * row serves as the
            // default for blocks with no matching row.
            File.WriteAllText(csv, "Name,Desc,Size\nP1,pump,10\n*,other,0\n");
            using (Session s = new Session())
            {
                // NAME=p1 still matches the P1 row, so the comparison ignores case.
                ObjectId p1 = Insert(s.Database, "EL", Point3d.Origin, 0, "NAME=p1", "DESC=", "SIZE=");
                ObjectId x = Insert(s.Database, "EL", new Point3d(500, 0, 0), 0, "NAME=X", "DESC=", "SIZE=");
                ObjectId locked = Insert(s.Database, "EL", new Point3d(900, 0, 0), 0, "NAME=P1", "DESC=", "SIZE=");
                AddLayer(s.Database, "LOCKED", ltr => ltr.IsLocked = true);
                Layer_Handler.SetLayer(locked, "LOCKED");
                s.Run("ATTFILL", csv);
                // x has no row of its own and takes the * row. The block on the locked layer keeps
                // an empty DESC even though its NAME is P1.
                Assert.Equal(new[] { "pump", "10", "other", "0", "" },
                    new[] { Att(p1, "DESC"), Att(p1, "SIZE"), Att(x, "DESC"), Att(x, "SIZE"), Att(locked, "DESC") });

                // A header with a space is refused with the key in upper case, and x keeps the
                // value from the first run.
                File.WriteAllText(csv, "Tag Name,Desc\nX,changed\n");
                string refused = s.Run("ATTFILL", csv);
                Assert.Contains("Invalid Key : TAG NAME", refused);
                Assert.Equal("other", Att(x, "DESC"));
            }
            File.Delete(csv);
        }

        [Fact]
        public void All_applies_each_colour_and_layer_normalisation()
        {
            using (Session s = new Session())
            {
                Database db = s.Database;
                ObjectId br = Insert(db, "BLK", Point3d.Origin);
                // This is the first entity of BLK's definition. The asserts below treat it as
                // sitting on layer 0.
                ObjectId line = Get<BlockTableRecord>(Get<BlockReference>(br).BlockTableRecord).Cast<ObjectId>().First();
                // A second entity is added to the definition, this one on layer L1, so the
                // layer-0-only options can be told apart.
                ObjectId circle = AddTo(Get<BlockReference>(br).BlockTableRecord, new Circle(Point3d.Origin, Vector3d.ZAxis, 5) { Layer = Layer_Handler.GetLayer(db, "L1") });
                ObjectId msLine = Add(db, new Line(Point3d.Origin, new Point3d(10, 0, 0)) { ColorIndex = 4 });

                s.Run("ALL", "BLK2BYBLOCK");
                Assert.True(Get<Entity>(line).Color.IsByBlock && Get<Entity>(circle).Color.IsByBlock);
                s.Run("ALL", "BLK2BYLAYER");
                Assert.True(Get<Entity>(line).Color.IsByLayer && Get<Entity>(circle).Color.IsByLayer);
                // Only the entity on layer 0 becomes ByBlock. The circle on L1 stays ByLayer from
                // the previous option.
                s.Run("ALL", "ZEROLAY2BYBLOCK");
                Assert.True(Get<Entity>(line).Color.IsByBlock && Get<Entity>(circle).Color.IsByLayer);

                db.Clayer = AddLayer(db, "CUR", ltr => { });
                // Only entities whose DXF name matches circle move to the current layer CUR, and
                // the layer-0 entity stays.
                s.Run("ALL", "DXF2CURRENT", "circle");
                Assert.Equal(new[] { "0", "CUR" }, new[] { Get<Entity>(line).Layer, Get<Entity>(circle).Layer });
                s.Run("ALL", "ALL2ZERO");
                Assert.Equal("0", Get<Entity>(circle).Layer);
                // This line has colour index 4 and lies in model space, outside any block
                // definition.
                s.Run("ALL", "MS2BYLAYER");
                Assert.True(Get<Entity>(msLine).Color.IsByLayer);
            }
        }

        private static ObjectId AddLayer(Database db, string name, System.Action<LayerTableRecord> set)
        {
            // GetLayer is relied on to create the layer when it is missing, so that lt[name] below
            // finds a record. Its return value is not used.
            Layer_Handler.GetLayer(db, name);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                set(ltr);
                tr.Commit();
                return ltr.ObjectId;
            }
        }

        // A straight bravito conveyor 1000 long along X (centre line CP4 -> CP2) with the given attributes.
        private static ObjectId Line(Database db, Point3d pos, params string[] values)
        {
            ObjectId def = DefineBlock(db, "BB_STRAIGHT", "AREA_FUNCTION", "AREA_FUNCTION_INDEX", "REF_DESC");
            // BB_STRAIGHT is shared by every call, so the centre line is added only once, when the
            // definition has no LWPOLYLINE yet.
            if (!Get<BlockTableRecord>(def).Cast<ObjectId>().Any(id => id.ObjectClass.DxfName == "LWPOLYLINE"))
            {
                Polyline centre = new Polyline { Layer = Layer_Handler.GetLayer(db, "TELROLOR_BLK_DET_Center lines") };
                centre.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                centre.AddVertexAt(1, new Point2d(1000, 0), 0, 0, 0);
                AddTo(def, centre);
            }
            return Insert(db, "BB_STRAIGHT", pos, 0, values);
        }

        private static ObjectId Bravito(Database db, double x, string xml)
        {
            ObjectId id = Insert(db, "BB", new Point3d(x, 0, 0));
            // The fragment is placed inside a ConveyorModelStraight element after its Name and
            // stored as xrecord text under the bravito key.
            SetXrecordText(id, bravitoInfo.bravito_key, "<ConveyorModel i:type=\"ConveyorModelStraight\"><Name>BB</Name>" + xml + "</ConveyorModel>");
            return id;
        }

        // the check state ATTV gives a group before its window (bgFunction is internal)
        private static bool LayerStatus(string group)
        {
            // checkLayerStatus is static, so it is invoked with a null target.
            return (bool)typeof(Bravito_Attribute).Assembly.GetType("Acad_Tool.bgFunction")
                .GetMethod("checkLayerStatus").Invoke(null, new object[] { group });
        }

        private static ApplicationSettingsBase Settings()
        {
            return (ApplicationSettingsBase)typeof(Bravito_Attribute).Assembly.GetType("Acad_Tool.Properties.Settings")
                .GetProperty("Default").GetValue(null);
        }

        private static short[] Colors(params ObjectId[] ids)
        {
            // The colour indexes are returned in argument order for comparison with expected
            // arrays.
            return ids.Select(id => Get<Entity>(id).ColorIndex).ToArray();
        }
    }
}
