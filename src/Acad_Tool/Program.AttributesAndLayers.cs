/*
 * Registers AutoCAD commands that change block attributes, layer visibility and entity colours in
 * the active drawing. Some commands only build a helper command object and pass control to it. The
 * rest prompt the user or show a modal dialog, then open one transaction, walk model-space block
 * references, change colour, layer or attribute values, and commit. Most interactive commands
 * first call bgFunction.CheckDomain and stop with a message when it returns false. ALL records the
 * locked layers before unlocking and relocks them in the same transaction, and ATTFILL leaves
 * references on locked layers untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Attribute_Transfer;
using Layer_Script;
using Block_Functions;
using Color_By_Attribute;
using Compiler_Functions;
using Csv_Functions;
using Entity_Functions;
using File_Functions;
using Layer_Functions;
using Scripting_Framework;
using User_Functions;
using Xrecord_Functions;
using Exception = System.Exception;

namespace Acad_Tool
{
    public partial class Program  
    {
        /// <summary>
        /// ALLLAYON runs a one-line layer script through the scripting framework. The script's
        /// pattern ".*" matches any layer name, so every layer is shown.
        /// </summary>
        [CommandMethod("ALLLAYON")]
        public void CmdAllLayOn()  
        {
            ClauseCompiler compiler = CompilerSettings.SetupCompiler();

            LayerScriptProcessor processor = new LayerScriptProcessor();

            // TO SHOW ALL SHOW LAYER .*
            string script = "SHOW LAYER .*";

            ScriptingFramework.ExecuteScript(compiler, processor, script);
        }

        /// <summary>
        /// ATTV shows one checkbox per layer-name pattern, each starting from the layer's current
        /// state. On OK it thaws the layers whose box is ticked and freezes the layers whose box is
        /// not.
        /// </summary>
        [CommandMethod("ATTV")]
        public void cmdATTV()  
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            // The same registration gate is used by most commands here: with a false result
            // nothing in the drawing is changed.
            if (!bgFunction.CheckDomain()) 
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            Database db = HostApplicationServices.WorkingDatabase;

            ATTV window = new ATTV();
            // DECLARATION
            Dictionary<string, string> cmbReferenceKeyValue = new Dictionary<string, string>()
            {
                { "chkRefDesc", "REF_DESC"},
                { "chkAreaMount", "AREA_MOUNTING"},
                { "chkAreaSys", "AREA_SYSTEM"},
                { "checkFunction", "AREA_FUNCTION"},
                { "checkID", "MODULE_ID"},
                { "checkData", "MODULE_DATA"},
                { "checkCP", "CP_X"},
                { "checkSpeed", "Component properties"},
                { "chkCapacity", "SET_2"},
                { "chkExtra", "SET_4"},
            };

            // BODY
            foreach (KeyValuePair<string, string> x in cmbReferenceKeyValue)
            {
                // The entry's Key becomes the checkbox Name and its Value becomes the visible
                // text. Only the text is read back later to build the layer pattern, so the Value
                // also acts as the layer filter.
                CheckBox chx = new CheckBox();
                TextBlock tb = new TextBlock();
                tb.Text = x.Value;
                chx.Content = tb;
                window.LayerPanel.Children.Add(chx);
                chx.Name = x.Key;
                // The initial tick comes from bgFunction.checkLayerStatus, called with the same
                // text that later forms the pattern.
                chx.IsChecked = bgFunction.checkLayerStatus(x.Value);
            }

            // This extra box is always unticked, whatever the layer state. Pressing OK without
            // ticking it freezes the layers that match "OTHER_ATT_LAYER".
            CheckBox chxATT = new CheckBox();
            window.LayerPanel.Children.Add(chxATT);
            chxATT.Name = "checkATT";
            TextBlock tbATT = new TextBlock();
            tbATT.Text = "OTHER_ATT_LAYER";
            chxATT.Content = tbATT;
            chxATT.IsChecked = false;

            // The dialog is modal, so the code below runs only after the window closes and
            // DialogResult is set.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle, window);
            if (window.DialogResult == true)
            {
                using (Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    // Every child of LayerPanel is cast straight to CheckBox and its Content to
                    // TextBlock. The panel must therefore hold only checkboxes built as above, or
                    // the cast throws.
                    foreach (CheckBox ct in window.LayerPanel.Children)
                    {
                        TextBlock tb = (TextBlock) (ct.Content);
                        // The leading ".*" lets the text follow any prefix, and no end anchor is
                        // added. For example, "CP_X" also fits a layer named "A_CP_X_2". The text
                        // is used as regex syntax, not escaped.
                        Regex Layer_Filter = new Regex(".*" + tb.Text);
                        if (ct.IsChecked == true)
                        {
                            Layer_Handler.ThawLayers(db, Layer_Filter);
                        }
                        else
                        {
                            Layer_Handler.FreezeLayers(db,Layer_Filter);
                        }

                    }
                    // Commit runs only after every checkbox has been applied, so the thaw and
                    // freeze calls share this one transaction.
                    tr.Commit();
                }
            }

            // Regen redraws the view so newly frozen or thawed layers appear or disappear at once.
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
        }

        /// <summary>
        /// ATE edits the attributes of one block reference in a dialog. CommandFlags.Session runs
        /// the command in application context, not document context.
        /// </summary>
        [CommandMethod("ATE", CommandFlags.Session)]
        public void cmdATE()  
        {

            // BRAVITO Attribute Edior
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain()) 
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            ObjectId selectedID = ObjectId.Null;
            // SelectImplied returns the pickfirst selection, meaning the objects selected before
            // the command started.
            PromptSelectionResult psr = ed.SelectImplied();
            bool isbyobject = false;
            // A pre-selection is reused only when it is exactly one object whose DXF class is
            // INSERT, which is a block reference. In every other case the user is prompted below.
            if (psr.Status == PromptStatus.OK && psr.Value.Count == 1) 
            {
                // use the pre-selected block reference
                selectedID = psr.Value.GetObjectIds()[0];
                if (selectedID.ObjectClass.DxfName == "INSERT")
                {
                    isbyobject = true;
                }
            }
            else
            { 
                // When the pre-selection is not exactly one object, it is cleared so the prompt
                // starts empty.
                ed.SetImpliedSelection(new ObjectId[0]);
            }

        
            if (!isbyobject)
            {
                PromptSelectionOptions opts = new PromptSelectionOptions();
                // SingleOnly ends the selection after the first pick, so the user cannot gather a
                // set.
                opts.SingleOnly = true; // Only allow single selection
                // Group code 0 holds the entity type, so the filter passes block references only.
                TypedValue[] filterList = new TypedValue[]  
                {
                    new TypedValue(0, "INSERT")  // (0, "INSERT") means filter by block references
                };

                SelectionFilter filter = new SelectionFilter(filterList);

                PromptSelectionResult result = ed.GetSelection(opts, filter);

                if (result.Status != PromptStatus.OK)  
                {
                    ed.WriteMessage("\nInvalid Selection");
                    return;
                }

                ObjectId[] selectees = result.Value.GetObjectIds();
                // With SingleOnly and an OK status, the first id is the one picked block
                // reference.
                selectedID = selectees[0];
            }

            // get Attribute Dict
           Dictionary<string, string> attDict = Bravito_Attribute.GetAttDict(selectedID);

           // create the ViewModel
           ATE_ViewModel vm = new ATE_ViewModel(attDict);

           // create and show the view
           ATE window = new ATE(vm);


           // Only attDict, never a value read back from vm, is written to the block afterwards.
           // Edits therefore reach the drawing only if the view model changes that same dictionary
           // instance.
           Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(
            Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle,
            window
           );

           // the ViewModel can now be queried for values after "OK" is pressed
           if (window.DialogResult != true)  
           {
               // Cancelling the dialog returns before anything is written, so the block keeps its
               // original attribute values.
               ed.WriteMessage("\nDialogResult Not True, Program Exited");
               return;
           }

           // UPDATE ATTDICT
           Bravito_Attribute.OverWriteAttDict(selectedID, attDict);
           // After the overwrite, the reference designation is rebuilt from the edited function
           // and function-index values. Both keys must exist in attDict, or the indexer throws
           // KeyNotFoundException.
           Bravito_Attribute.updateRefDesc(selectedID, attDict[(string)Bravito_Attribute.Area_Function], attDict[(string)Bravito_Attribute.Area_Function_Index], false);
        }

        /// <summary>
        /// ACC copies attribute values from one picked block reference onto each reference in a
        /// second selection.
        /// </summary>
        [CommandMethod("ACC")]
        public void cmdACC()  
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain()) 
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }
            Entity_Handler entH = new Entity_Handler();
            PromptEntityOptions optc1 = new PromptEntityOptions("\nPlease Select Entity to Copy From : ");
            optc1.SetRejectMessage("\nBlock Reference Only.");
            // Passing true means an exact class match, so types derived from BlockReference are
            // rejected too.
            optc1.AddAllowedClass(typeof(BlockReference), true);

            PromptEntityResult peo = ed.GetEntity(optc1);
            if (peo.Status != PromptStatus.OK) return;

            // The source stays highlighted while the second prompt is open, so the user can see
            // what is being copied.
            Entity_Handler.HightlightEntity(new ObjectId[] { peo.ObjectId});

            // Prompt for the BlockReference object to be modified

            PromptSelectionOptions optc2 = new PromptSelectionOptions();

            optc2.MessageForAdding = "\nPlease Select Entity to Copy to : ";
            TypedValue[] filterList = new TypedValue[]  
            {
                new TypedValue(0, "INSERT")  // (0, "INSERT") means filter by block references
            };

            SelectionFilter filter = new SelectionFilter(filterList);

            PromptSelectionResult result = ed.GetSelection(optc2, filter);

            if (result.Status != PromptStatus.OK)  
            {
                // On cancel the highlight is removed here too, so it never stays on screen.
                Entity_Handler.UnhighlightEntity(new ObjectId[] { peo.ObjectId });
                return;
            }

            ObjectId[] selectees = result.Value.GetObjectIds();
            foreach (var tempId in selectees)
            {
                // Source then target: the source is read and each selected reference receives its
                // values. If the source is picked again, it is passed as its own target.
                Block_Handler.CopyAttributeValue(peo.ObjectId, tempId);
            }

            Entity_Handler.UnhighlightEntity(new ObjectId[] { peo.ObjectId });


            ed.WriteMessage("\nAttributes Copied Completed");
        }

        /// <summary>
        /// ATF passes control straight to Attribute_Transfer.Commands without the registration
        /// check.
        /// </summary>
        [CommandMethod("ATF")]
        public void cmd_atf()  
        {
            Attribute_Transfer.Commands commands = new Attribute_Transfer.Commands();
            commands.cmdAttf();
        }

        /// <summary>
        /// ATT applies the registration check, then delegates to Attribute_Editor_X.Commands.
        /// </summary>
        [CommandMethod("ATT")]
        public void cmd_att()  
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain()) 
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Attribute_Editor_X.Commands commands = new Attribute_Editor_X.Commands();
            commands.cmd_attx();
        }

        /// <summary>
        /// ATTSCRIPT delegates to Attribute_Script.Commands with no registration check.
        /// </summary>
        [CommandMethod("ATTSCRIPT")]
        public void cmd_attScript()  
        {
            Attribute_Script.Commands commands = new Attribute_Script.Commands();
            commands.CmdAttributeScript();
        }

        /// <summary>
        /// AUTOINDEX applies the registration check before delegating to Auto_Indexer.Commands.
        /// </summary>
        [CommandMethod("AUTOINDEX")]
        public void cmd_autoindex()  
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain()) 
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            Auto_Indexer.Commands indexer = new Auto_Indexer.Commands();
            indexer.cmd_autoindex();
        }

        /// <summary>
        /// BESDCOLOR colours each model-space block reference by the value of one chosen
        /// bravitoInfo field, so that equal values share one ACI colour.
        /// </summary>
        [CommandMethod("BESDCOLOR")]
        public void cmd_bravito_color()  
        {
            User_Handler.WriteLine("color objects with using string attribute value");
            Database db = HostApplicationServices.WorkingDatabase;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.CurrentDocument.Editor;
            Dictionary<string, int> keyIndexDictionary = new Dictionary<string, int>();

            PromptKeywordOptions optkey = new PromptKeywordOptions("\nPlease input bravito attribute for coloring : ");
            // Arbitrary input is allowed at the prompt, but the set check below still accepts only
            // the two keywords.
            optkey.AllowArbitraryInput = true;
            optkey.AllowNone = false;
            string keyWord1 = "Encoder";
            string keyWord2 = "UnderGuard";
            optkey.Keywords.Add(keyWord1);
            optkey.Keywords.Add(keyWord2);
            PromptResult result = ed.GetKeywords(optkey);
            if (result.Status != PromptStatus.OK)
            {
                User_Handler.WriteLine("Program exited by user.");
                return;
            }

            if (string.IsNullOrWhiteSpace(result.StringResult))
            {
                User_Handler.WriteLine("Invalid input");
                return;
            }
            // The reply is trimmed before it is compared with the keywords, so surrounding spaces
            // do not cause a rejection.
            string userInput = result.StringResult.Trim();

            HashSet<string> validOptions = new HashSet<string>()
            {
                keyWord1,
                keyWord2
            };

            if (!validOptions.Contains(userInput))
            {
                User_Handler.WriteLine("Invalid Options.");
                return;
            }

            // unlock all layers
            Layer_Handler.UnlockAllLayers(db);

            // Colour indexes step by 2 modulo 256: 1, 3, 5, ... 255, then 257 % 256 = 1. Only odd
            // indexes are ever used, and after 128 distinct values the colours repeat.
            int nextIndex = 1;

            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                // Access the block table
                BlockTable blockTable = tx.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace =
                    tx.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // Loop through all the entities in the model space
                foreach (ObjectId entId in modelSpace)
                {
                    try
                    {
                        BlockReference br = tx.GetObject(entId, OpenMode.ForRead) as BlockReference;
                        // Model-space entities that are not block references are skipped.
                        if (br == null) continue;

                        BlockTableRecord blkTblRec = tx.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (blkTblRec == null) continue;

                        // References to external drawings are skipped, so their colours stay as
                        // they were.
                        if (blkTblRec.IsFromExternalReference) continue;

                        // handle color
                        bravitoInfo bs = bravitoInfo.getBravitoInfo(entId);

                        // The reference was opened for read, so it is upgraded before its colour
                        // is set and downgraded again after.
                        br.UpgradeOpen();

                        if (bs == null)
                        {
                            br.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                            continue;
                        }

                        string key = null;
                        if (userInput == keyWord1)
                        {
                            // The Encoder value is trimmed and lowercased, so "Abc " and "abc"
                            // count as the same key and get the same colour.
                            key = bs.Encoder.Trim().ToLower();
                        }
                        else if (userInput == keyWord2)
                        {
                            // The UnderGuard choice reads the BottomCover field.
                            key = bs.BottomCover.Trim().ToLower();
                        }

                        // A value seen before gets the colour it was given the first time.
                        if (keyIndexDictionary.ContainsKey(key))
                        {
                            br.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)keyIndexDictionary[key]);
                        }
                        else
                        {
                            // The first time a value appears, it takes the current index, and the
                            // index then moves on by two.
                            keyIndexDictionary.Add(key, nextIndex);
                            br.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)nextIndex);
                            nextIndex += 2;
                            nextIndex %= 256;
                        }

                        br.DowngradeOpen();

                    }
                    catch (Exception e)
                    {
                        // A failure on one entity is reported and the loop goes on to the next, so
                        // one bad block does not stop the whole pass.
                        User_Handler.WriteLine(e.Message);
                    }
                }

                // Commit the transaction and dispose resources
                tx.Commit();
            }
        }

        /// <summary>
        /// ATTCOLOR delegates to Color_By_Attribute.Commands.
        /// </summary>
        [CommandMethod("ATTCOLOR")]
        public void cmd_att_color()  
        {
            Color_By_Attribute.Commands commands = new Color_By_Attribute.Commands();
            commands.cmd_attcolor();
        }

        /// <summary>
        /// ATTFILL reads a CSV file. Its first column names a key attribute. For each block
        /// reference whose key value matches a row, every other column is written into the
        /// attribute of the same name.
        /// </summary>
        [CommandMethod("ATTFILL")]
        public void cmd_att_fill()  
        {
            User_Handler.WriteLine("color objects with using string attribute value");
            Database db = HostApplicationServices.WorkingDatabase;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.CurrentDocument.Editor;
            Dictionary<string, Dictionary<string, string>> fileKeyValue = new Dictionary<string, Dictionary<string, string>>();

            // The locked set is read before any change, and references on those layers are skipped
            // rather than unlocked.
            HashSet<string> lockedLayers = Layer_Handler.GetLockedLayers(db);
            string filePath = null;

            bool success = File_Handler.try_select_a_file(ref filePath);
            if (!success)
            {
                User_Handler.WriteLine("Error selecting files.");
                return;
            }


            // get number of headers
            List<string> headers = Csv_Handler.get_headers(filePath);
            // The file needs the key column plus at least one column to write.
            if (headers.Count() < 2)
            {
                User_Handler.WriteLine("Not enough header field in file, minimum 2");
                return;
            }

            // get the selected key
            string selectedKey = headers[0].Trim().ToUpper();
            // check if the header is valid ( single word )
            if (selectedKey == null || string.IsNullOrWhiteSpace(selectedKey) || !Regex.IsMatch(selectedKey, @"^[a-zA-Z0-9_]+$"))
            {
                User_Handler.WriteLine($"Invalid Key : {selectedKey}");
                return;
            }


            User_Handler.WriteLine($"Selected Key : {selectedKey}");

            // build the dictionary
            List<Dictionary<string, string>> file_dictionary = Csv_Handler.build_dictionary_on_header(filePath);
            // Rows are indexed by their key-column value, trimmed and uppercased. If two rows
            // share a value, only the first is kept. The row lookup uses the normalized header
            // name.
            foreach (var dictItem in file_dictionary)
            {
                string fileKeyValueKey = dictItem[selectedKey].Trim().ToUpper();
                if (!fileKeyValue.ContainsKey(fileKeyValueKey))
                {
                    fileKeyValue.Add(fileKeyValueKey, dictItem);
                }
            }

            // setup key indexing
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                // Access the block table
                BlockTable blockTable = tx.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace =
                    tx.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // Loop through all the entities in the model space
                foreach (ObjectId entId in modelSpace)
                {
                    // Only block references are read; other entity types are skipped.
                    BlockReference br = tx.GetObject(entId, OpenMode.ForRead) as BlockReference;

                    if (br == null)
                    {
                        continue;
                    }

                    if (lockedLayers.Contains(br.Layer))
                    {
                        // skip locked layer entites
                        continue;
                    }

                    BlockTableRecord blkTblRec = tx.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (blkTblRec == null) continue;
                    // References to external drawings are skipped, as in BESDCOLOR.
                    if (blkTblRec.IsFromExternalReference) continue;


                    // ======= read and update

                    // read the key
                    string value;
                    // References that do not carry the key attribute are left unchanged.
                    if (!Attribute_Handler.TryGetAttribute(entId, selectedKey, out value))
                    {
                        // object does not have desired key,
                        continue;
                    }

                    // The value is normalized the same way as the file keys, so matching ignores
                    // case and outer spaces. For example, " pump1 " finds the row keyed "PUMP1".
                    value = value.Trim().ToUpper();

                    Dictionary<string, string> attributesToChange = null;
                    if (fileKeyValue.ContainsKey(value))
                    {
                        // found key
                        attributesToChange = fileKeyValue[value];
                    }
                    else if (fileKeyValue.ContainsKey("*"))
                    {
                        // if no key, check for default
                        attributesToChange = fileKeyValue["*"];
                    }
                    else
                    {
                        // no values found
                        continue;
                    }

                    if (attributesToChange == null)
                    {
                        // nothing toc change !? should not reach this!
                        continue;
                    }

                    // Column names and cell values are passed as they appear in the file. Only the
                    // key column is skipped, compared after trimming and uppercasing.
                    foreach (string keyThatNeedsUpdating in attributesToChange.Keys)
                    {
                        // skip the key that is the same as mentioned at start
                        if (keyThatNeedsUpdating.Trim().ToUpper().Equals(selectedKey)) continue;

                        //got a winner ! lets change !
                        Attribute_Handler.TrySetAttribute(entId, keyThatNeedsUpdating, attributesToChange[keyThatNeedsUpdating]);
                    }
                }

                // Commit the transaction and dispose resources
                tx.Commit();

            }
        }

        /// <summary>
        /// ALL applies one of six colour or layer changes, either to every model-space entity or to
        /// the entities inside the definitions of model-space block references.
        /// </summary>
        [CommandMethod("ALL")]
        public void cmdALL()  
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            if (!bgFunction.CheckDomain()) 
            {
                ed.WriteMessage("\nProgram Not Registered as TELRARO program.\n");
                return;
            }

            // The locked layer names are captured before UnlockAllLayers, so the same layers can
            // be relocked before commit.
            HashSet<string> lockedLayers = Layer_Handler.GetLockedLayers(HostApplicationServices.WorkingDatabase);

            PromptKeywordOptions optkey = new PromptKeywordOptions("Change All Elements to : ");
            string keyWord1 = "BLK2BYLAYER";
            string keyWord2 = "BLK2BYBLOCK";
            string keyWord3 = "ALL2ZERO";
            string keyWord4 = "DXF2CURRENT";
            string keyWord5 = "ZEROLAY2BYBLOCK";
            string keyWord6 = "MS2BYLAYER";

            optkey.Keywords.Add(keyWord1);
            optkey.Keywords.Add(keyWord2);
            optkey.Keywords.Add(keyWord3);
            optkey.Keywords.Add(keyWord4);
            optkey.Keywords.Add(keyWord5);
            optkey.Keywords.Add(keyWord6);
            optkey.AllowNone = false;
            // Only the listed keywords are accepted, so the keyword checks below cover every
            // possible reply.
            optkey.AllowArbitraryInput = false;
            PromptResult optres = ed.GetKeywords(optkey);
            if (optres.Status != PromptStatus.OK) 
            {
                return;
            }
            string keyWord = optres.StringResult;

            string dxfName = null;

            // DXF2CURRENT also asks for a DXF class name, which is uppercased so that "line" is
            // compared as "LINE".
            if (keyWord == keyWord4)
            {
                PromptStringOptions optSdxf = new PromptStringOptions("What is the object DXF code ?");
                PromptResult optRSdxf = ed.GetString(optSdxf);
                if (optRSdxf.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nInvalid input. operation aborted.");
                    return;
                }

                dxfName = optRSdxf.StringResult.ToUpper();
                ed.WriteMessage("\nDxf code received : {0}\n", dxfName);
                
            }

            
            Database db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            Layer_Handler.UnlockAllLayers(db);
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                LayerTable layerTable = tx.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                BlockTable blockTable = tx.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord modelSpace =
                    tx.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                
                // MS2BYLAYER opens every model-space entity for write, block references included,
                // and sets its colour to ByLayer, which is colour index 256.
                if (keyWord == keyWord6)
                {
                    // MS2BY LAYER
                    foreach (ObjectId entId in modelSpace)
                    {
                        Entity ent = tx.GetObject(entId, OpenMode.ForWrite) as Entity;
                        if (ent == null) continue;
                        
                        ent.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                            Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
                    }
                }
                else
                {
                    // all other options works on selected block so we check for block first
                    
                    // Loop through all the entities in the model space
                    foreach (ObjectId entId in modelSpace)
                    {
        
                        // The other options change block definitions. A definition used by several
                        // references is processed once per reference, and the change shows in
                        // every insert of that block.
                        BlockReference br = tx.GetObject(entId, OpenMode.ForRead) as BlockReference;
        
                        if (br == null) continue;
        
                        BlockTableRecord blkTblRec = tx.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (blkTblRec == null)
                        {
                            continue;
                        }
        
                        // Iterating the definition's record visits each entity that makes up the
                        // block.
                        foreach (ObjectId entId2 in blkTblRec)
                        {
                            Entity ent = tx.GetObject(entId2, OpenMode.ForRead) as Entity;
                            if (ent == null)
                            {
                                continue;
                            };
            
                            // Every entity is upgraded for write, even when the chosen option
                            // leaves it unchanged.
                            ent.UpgradeOpen();
            
                            if (keyWord == keyWord2)
                            {
                                // BLOCK TO BYBLOCK
                                ent.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                    Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0);
                            }
                            else if (keyWord == keyWord1)
                            {
                                // BLOCK TO BYLAYER
                                ent.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                    Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
                            }
                            else if (keyWord == keyWord3)
                            {
                                // all entities to layer 0
                                ent.Layer = "0";
                            }
                            else if (keyWord == keyWord4)
                            {
                                // get the object dxfName
                        
                                if (ent.ObjectId.ObjectClass.DxfName == dxfName)
                                {
                                    // db.Clayer is the current layer, so matching entities move to
                                    // whatever layer is current when the command runs.
                                    LayerTableRecord layTblRec =
                                        tx.GetObject(db.Clayer, OpenMode.ForRead) as LayerTableRecord;
                                    ent.Layer = layTblRec.Name;
                                }
            
                        
                            }else if (keyWord == keyWord5)
                            {
                                // layer 0 entities to BYBLOCK
                                if (ent.Layer == "0") ent.Color =
                                        Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                            Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0);
                            }
                            // END OF MANIPULATION BLOCK
                            ent.DowngradeOpen();
                        }
            
                    }
                    
                }

                // Each layer recorded as locked is locked again in this same transaction. These
                // names existed before, so the layer table lookup finds them.
                foreach (string name in lockedLayers)
                {
                    (tx.GetObject(layerTable[name], OpenMode.ForWrite) as LayerTableRecord).IsLocked = true;
                }
                
                // Commit the transaction and dispose resources
                tx.Commit();
            }

        }
 
    }
}
