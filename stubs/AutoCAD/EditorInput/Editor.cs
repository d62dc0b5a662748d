// Stand-in for AutoCAD's managed API (not Autodesk's code): the Editor, answering prompts from the session's input lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        private ObjectId[] pickFirst = new ObjectId[0];

        internal Editor(Document document)
        {
            Document = document;
        }

        // Session hooks: the next typed line (null at the end of input) and where the command line text goes.
        public static Func<string> Input { get; set; }

        public static Action<string> Output { get; set; }

        public Document Document { get; }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        internal static void Write(string text)
        {
            Output?.Invoke(text);
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Write(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);
        }

        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where Regen regenerates the drawing and
        /// recomputes how its objects are displayed.
        /// </summary>
        public void Regen()
        {
        }

        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where UpdateScreen redraws the drawing
        /// window.
        /// </summary>
        public void UpdateScreen()
        {
        }

        // The view lives only in the database's viewport table here, so there is no screen copy to refresh.
        public void UpdateTiledViewportsFromDatabase()
        {
        }

        public void SwitchToPaperSpace()
        {
            var db = Document.Database;
            db.CurrentSpaceId = ApplicationServices.Application.SpaceId(db, BlockTableRecord.PaperSpace);
        }

        // The answer line, trimmed; null when cancelled or at the end of input.
        private static string Ask(string message)
        {
            Write(message);
            var line = Input?.Invoke();
            if (line == null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase))
            {
                Write("*Cancel*\n");
                return null;
            }
            return line.Trim();
        }

        public PromptPointResult GetPoint(string message)
        {
            return GetPoint(new PromptPointOptions(message));
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var line = Ask(options.FullMessage());
                if (line == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel, null, Point3d.Origin);
                }
                if (line.Length == 0)
                {
                    return new PromptPointResult(PromptStatus.None, "", Point3d.Origin);
                }
                var keyword = options.Keywords.Match(line);
                if (keyword != null)
                {
                    return new PromptPointResult(PromptStatus.Keyword, keyword, Point3d.Origin);
                }
                if (TryParsePoint(line, out Point3d point))
                {
                    return new PromptPointResult(PromptStatus.OK, null, point);
                }
                if (options.AllowArbitraryInput)
                {
                    return new PromptPointResult(PromptStatus.Keyword, line, Point3d.Origin);
                }
                Write("Invalid point.\n");
            }
        }

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
            {
                return false;
            }
            var values = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            var line = Ask(options.FullMessage());
            if (line == null)
            {
                return new PromptEntityResult(PromptStatus.Cancel, null, ObjectId.Null, Point3d.Origin);
            }
            if (line.Length == 0)
            {
                return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null, Point3d.Origin);
            }
            var keyword = options.Keywords.Match(line);
            if (keyword != null)
            {
                return new PromptEntityResult(PromptStatus.Keyword, keyword, ObjectId.Null, Point3d.Origin);
            }
            var id = ResolveHandle(line);
            var error = new PromptEntityResult(PromptStatus.Error, null, ObjectId.Null, Point3d.Origin);
            using (var tr = Document.Database.TransactionManager.StartTransaction())
            {
                var entity = OpenPickable(tr, id);
                if (entity == null)
                {
                    Write("*Invalid selection*\n");
                    return error;
                }
                if (options.AllowedClasses.Count > 0 && !options.AllowedClasses.Any(c => IsOfClass(id, c.Item1, c.Item2)))
                {
                    Write(options.RejectMessage + "\n");
                    return error;
                }
                if (!options.AllowObjectOnLockedLayer && IsOnLockedLayer(tr, entity))
                {
                    Write("\nObject is on a locked layer.\n");
                    return error;
                }
                var picked = entity is Curve curve ? curve.StartPoint
                    : entity is BlockReference reference ? reference.Position
                    : Point3d.Origin;
                tr.Commit();
                return new PromptEntityResult(PromptStatus.OK, null, id, picked);
            }
        }

        private static bool IsOfClass(ObjectId id, Type type, bool exactMatch)
        {
            var wanted = Runtime.RXObject.GetClass(type);
            return exactMatch ? id.ObjectClass.Name == wanted.Name : id.ObjectClass.IsDerivedFrom(wanted);
        }

        private ObjectId ResolveHandle(string text)
        {
            if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
            {
                return ObjectId.Null;
            }
            try
            {
                return Document.Database.GetObjectId(false, new Handle(value), 0);
            }
            catch (System.Exception)
            {
                return ObjectId.Null;
            }
        }

        // The entity if it is live and lies in model space or a paper space layout (what a user can pick), else null.
        private static Entity OpenPickable(Transaction tr, ObjectId id)
        {
            if (id.IsNull || id.IsErased)
            {
                return null;
            }
            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity == null || entity.OwnerId.IsNull)
            {
                return null;
            }
            return LayoutName(tr, entity) != null ? entity : null;
        }

        // "Model" for model space, the block name for a paper space layout, null for anything else.
        private static string LayoutName(Transaction tr, Entity entity)
        {
            var owner = tr.GetObject(entity.OwnerId, OpenMode.ForRead) as BlockTableRecord;
            if (owner == null)
            {
                return null;
            }
            if (owner.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))
            {
                return "Model";
            }
            return owner.Name.StartsWith(BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase) ? owner.Name : null;
        }

        private static bool IsOnLockedLayer(Transaction tr, Entity entity)
        {
            if (entity.LayerId.IsNull)
            {
                return false;
            }
            var layer = tr.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
            return layer != null && layer.IsLocked;
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            return GetSelection(options, null);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var line = Ask(options.MessageForAdding ?? "Select objects: ");
            if (line == null)
            {
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            }
            if (line.Length == 0)
            {
                return new PromptSelectionResult(PromptStatus.None, null);
            }
            var picked = new List<ObjectId>();
            var kept = new List<ObjectId>();
            using (var tr = Document.Database.TransactionManager.StartTransaction())
            {
                // Objects are named here by typed hexadecimal handles separated by spaces, tabs or
                // commas, unlike AutoCAD, where the user picks objects on screen or uses selection
                // modes such as a window.
                foreach (var token in line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var id = ResolveHandle(token);
                    var entity = OpenPickable(tr, id);
                    if (entity == null)
                    {
                        Write("*Invalid selection*: " + token + "\n");
                        continue;
                    }
                    if (!options.AllowDuplicates && picked.Contains(id))
                    {
                        continue;
                    }
                    if (options.RejectObjectsOnLockedLayers && IsOnLockedLayer(tr, entity))
                    {
                        Write("1 was on a locked layer.\n");
                        continue;
                    }
                    picked.Add(id);
                    if (filter == null || Matches(tr, entity, filter))
                    {
                        kept.Add(id);
                    }
                    if (options.SingleOnly)
                    {
                        break;
                    }
                }
                tr.Commit();
            }
            var filteredOut = picked.Count - kept.Count;
            Write(picked.Count + " found" + (filteredOut > 0 ? ", " + filteredOut + " filtered out" : "") + "\n");
            return Result(kept);
        }

        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var kept = new List<ObjectId>();
            var db = Document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId blockId in blocks)
                {
                    var block = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
                    if (!block.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)
                        && !block.Name.StartsWith(BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    foreach (ObjectId id in block)
                    {
                        if (id.IsErased)
                        {
                            continue;
                        }
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity != null && (filter == null || Matches(tr, entity, filter)))
                        {
                            kept.Add(id);
                        }
                    }
                }
                tr.Commit();
            }
            return Result(kept);
        }

        public PromptSelectionResult SelectImplied()
        {
            return Result(pickFirst.Where(id => !id.IsNull && !id.IsErased).ToList());
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            pickFirst = selectedObjects?.ToArray() ?? new ObjectId[0];
        }

        private static PromptSelectionResult Result(List<ObjectId> ids)
        {
            return ids.Count > 0
                ? new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(ids.ToArray()))
                : new PromptSelectionResult(PromptStatus.Error, null);
        }

        // Every filter entry must hold (AutoCAD's implicit AND); names compare as AutoCAD wildcards, ignoring case.
        private static bool Matches(Transaction tr, Entity entity, SelectionFilter filter)
        {
            foreach (var value in filter.GetFilter())
            {
                bool ok;
                switch ((DxfCode)value.TypeCode)
                {
                    case DxfCode.Start:
                        ok = Utils.WcMatchEx(entity.ObjectId.ObjectClass.DxfName, (string)value.Value, true);
                        break;
                    case DxfCode.BlockName:
                        ok = entity is BlockReference reference && Utils.WcMatchEx(reference.Name, (string)value.Value, true);
                        break;
                    case DxfCode.LayerName:
                        ok = Utils.WcMatchEx(entity.Layer, (string)value.Value, true);
                        break;
                    case DxfCode.Visibility:
                        ok = Convert.ToInt32(value.Value) == (entity.Visible ? 0 : 1);
                        break;
                    case DxfCode.Color:
                        ok = entity.ColorIndex == Convert.ToInt32(value.Value);
                        break;
                    case DxfCode.LayoutName:
                        var layout = LayoutName(tr, entity);
                        var wanted = (string)value.Value;
                        // In this stub, any paper space layout matches any wanted name other than
                        // Model, unlike AutoCAD, where a layout name entry (group code 410) keeps
                        // only entities in the layout with that name.
                        ok = layout == "Model"
                            ? wanted.Equals("Model", StringComparison.OrdinalIgnoreCase)
                            : layout != null && !wanted.Equals("Model", StringComparison.OrdinalIgnoreCase);
                        break;
                    // In this stub, codes other than the six above throw. AutoCAD accepts many
                    // more group codes, including relational and conditional operator entries
                    // (code -4).
                    default:
                        throw new NotSupportedException("Selection filter code " + value.TypeCode + " is not supported by the stand-in.");
                }
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            var result = AskNumber(options, false, options.DefaultValue);
            return new PromptDoubleResult(result.Item1, result.Item2, result.Item3);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var result = AskNumber(options, true, options.DefaultValue);
                var value = (int)result.Item3;
                if (result.Item1 == PromptStatus.OK && (value < options.LowerLimit || value > options.UpperLimit))
                {
                    Write("Value must be between " + options.LowerLimit + " and " + options.UpperLimit + ".\n");
                    continue;
                }
                return new PromptIntegerResult(result.Item1, result.Item2, value);
            }
        }

        private static Tuple<PromptStatus, string, double> AskNumber(PromptNumericalOptions options, bool integer, double defaultValue)
        {
            while (true)
            {
                var line = Ask(options.FullMessage());
                if (line == null)
                {
                    return Tuple.Create(PromptStatus.Cancel, (string)null, 0.0);
                }
                if (line.Length == 0)
                {
                    return options.UseDefaultValue
                        ? Tuple.Create(PromptStatus.OK, (string)null, defaultValue)
                        : Tuple.Create(PromptStatus.None, "", 0.0);
                }
                var keyword = options.Keywords.Match(line);
                if (keyword != null)
                {
                    return Tuple.Create(PromptStatus.Keyword, keyword, 0.0);
                }
                double value;
                bool parsed;
                if (integer)
                {
                    parsed = int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole);
                    value = whole;
                }
                else
                {
                    parsed = double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                }
                if (!parsed)
                {
                    if (options.AllowArbitraryInput)
                    {
                        return Tuple.Create(PromptStatus.Keyword, line, 0.0);
                    }
                    Write(integer ? "Requires an integer value.\n" : "Requires numeric value.\n");
                    continue;
                }
                if (!options.AllowZero && value == 0)
                {
                    Write("Value must be nonzero.\n");
                    continue;
                }
                if (!options.AllowNegative && value < 0)
                {
                    Write("Value must be positive.\n");
                    continue;
                }
                return Tuple.Create(PromptStatus.OK, (string)null, value);
            }
        }

        // As in AutoCAD, Enter at a string prompt is an empty (or the default) string with status OK.
        public PromptResult GetString(PromptStringOptions options)
        {
            var line = Ask(options.FullMessage());
            if (line == null)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }
            if (line.Length == 0)
            {
                return new PromptResult(PromptStatus.OK, options.UseDefaultValue ? options.DefaultValue ?? "" : "");
            }
            if (!options.AllowSpaces && line.IndexOf(' ') >= 0)
            {
                line = line.Substring(0, line.IndexOf(' '));
            }
            return new PromptResult(PromptStatus.OK, line);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var line = Ask(options.FullMessage());
                if (line == null)
                {
                    return new PromptResult(PromptStatus.Cancel, null);
                }
                if (line.Length == 0)
                {
                    return string.IsNullOrEmpty(options.Keywords.Default)
                        ? new PromptResult(PromptStatus.None, "")
                        : new PromptResult(PromptStatus.OK, options.Keywords.Default);
                }
                var keyword = options.Keywords.Match(line);
                if (keyword != null)
                {
                    return new PromptResult(PromptStatus.OK, keyword);
                }
                if (options.AllowArbitraryInput)
                {
                    return new PromptResult(PromptStatus.OK, line);
                }
                Write("Invalid option keyword.\n");
            }
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            var line = Ask(options.FullMessage());
            if (line == null)
            {
                return new PromptFileNameResult(PromptStatus.Cancel, null);
            }
            if (line.Length == 0)
            {
                return new PromptFileNameResult(PromptStatus.None, "");
            }
            return new PromptFileNameResult(PromptStatus.OK, line.Trim('"'));
        }
    }
}
