// Runner standing in for AutoCAD's host program (not Autodesk's code): the LIST host command.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace AcadHost
{
    // The host's LIST command: the selected entities' type, handle, layer, colour, geometry, block data and keys.
    internal static class Lister
    {
        public static void List(Document document)
        {
            var editor = document.Editor;
            var selection = editor.GetSelection(new PromptSelectionOptions());
            if (selection.Status != PromptStatus.OK)
            {
                return;
            }
            using (var tr = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in selection.Value.GetObjectIds())
                {
                    var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    Action<string> line = text => editor.WriteMessage("\n    " + text);
                    editor.WriteMessage("\n" + id.ObjectClass.DxfName + "  Handle = " + Hex(id) + "  Layer: \"" + entity.Layer
                        + "\"  Color: " + entity.Color);
                    Geometry(tr, entity, line);
                    if (!entity.ExtensionDictionary.IsNull)
                    {
                        var dictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
                        line("extension dictionary: " + string.Join(", ", dictionary.Cast<DBDictionaryEntry>().Select(e => e.Key)));
                    }
                }
                tr.Commit();
            }
            editor.WriteMessage("\n");
        }

        /// <summary>
        /// Entity types not in this switch, such as ellipses, splines or hatches, get no geometry
        /// line, so only the header and keys are listed for them. AutoCAD's LIST command also
        /// reports their geometry.
        /// </summary>
        private static void Geometry(Transaction tr, Entity entity, Action<string> line)
        {
            switch (entity)
            {
                case Line l:
                    line("from point " + P(l.StartPoint) + "  to point " + P(l.EndPoint) + "  length " + N(l.Length));
                    break;
                case Arc a:
                    line("center " + P(a.Center) + "  radius " + N(a.Radius) + "  start angle " + N(Deg(a.StartAngle))
                        + "  end angle " + N(Deg(a.EndAngle)));
                    break;
                case Circle c:
                    line("center " + P(c.Center) + "  radius " + N(c.Radius));
                    break;
                case Polyline p:
                    line((p.Closed ? "closed" : "open") + "  length " + N(p.Length) + "  elevation " + N(p.Elevation));
                    for (int i = 0; i < p.NumberOfVertices; i++)
                    {
                        line("vertex " + P(p.GetPoint3dAt(i)) + (p.GetBulgeAt(i) != 0 ? "  bulge " + N(p.GetBulgeAt(i)) : ""));
                    }
                    break;
                case Polyline3d p3:
                    line((p3.Closed ? "closed" : "open") + "  length " + N(p3.Length));
                    var last = (int)Math.Round(p3.EndParam) - (p3.Closed ? 1 : 0);
                    for (int i = 0; i <= last; i++)
                    {
                        line("vertex " + P(p3.GetPointAtParameter(i)));
                    }
                    break;
                case BlockReference b:
                    Block(tr, b, line);
                    break;
                case AttributeDefinition d:
                    line("tag " + d.Tag + "  prompt \"" + d.Prompt + "\"  default \"" + d.TextString + "\"  at " + P(d.Position));
                    break;
                case DBText t:
                    line("text \"" + t.TextString + "\"  at " + P(t.Position) + "  height " + N(t.Height));
                    break;
                case MText m:
                    line("contents \"" + m.Contents + "\"  at " + P(m.Location));
                    break;
                case Solid3d s:
                    var extents = s.GeometricExtents;
                    line("volume " + N(s.MassProperties.Volume) + "  extents " + P(extents.MinPoint) + " - " + P(extents.MaxPoint));
                    break;
                case Region r:
                    line("area " + N(r.Area));
                    break;
                case Viewport v:
                    line("center " + P(v.CenterPoint) + "  width " + N(v.Width) + "  height " + N(v.Height)
                        + "  view direction " + P(v.ViewDirection));
                    break;
            }
        }

        private static void Block(Transaction tr, BlockReference b, Action<string> line)
        {
            var definitionId = b.IsDynamicBlock ? b.DynamicBlockTableRecord : b.BlockTableRecord;
            var name = ((BlockTableRecord)tr.GetObject(definitionId, OpenMode.ForRead)).Name;
            line("block name \"" + name + "\"" + (name != b.Name ? " (" + b.Name + ")" : ""));
            line("at point " + P(b.Position) + "  rotation " + N(Deg(b.Rotation)) + "  scale " + N(b.ScaleFactors.X)
                + ", " + N(b.ScaleFactors.Y) + ", " + N(b.ScaleFactors.Z));
            foreach (ObjectId attributeId in b.AttributeCollection)
            {
                var attribute = (AttributeReference)tr.GetObject(attributeId, OpenMode.ForRead);
                line("attribute " + attribute.Tag + "=" + attribute.TextString);
            }
            if (b.IsDynamicBlock)
            {
                foreach (DynamicBlockReferenceProperty property in b.DynamicBlockReferencePropertyCollection)
                {
                    line("property " + property.PropertyName + "=" + Convert.ToString(property.Value, CultureInfo.InvariantCulture));
                }
            }
        }

        private static string Hex(ObjectId id)
        {
            return id.Handle.Value.ToString("X");
        }

        private static double Deg(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        private static string N(double value)
        {
            return value.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        private static string P(Point3d p)
        {
            return "(" + N(p.X) + "," + N(p.Y) + "," + N(p.Z) + ")";
        }

        private static string P(Vector3d v)
        {
            return "(" + N(v.X) + "," + N(v.Y) + "," + N(v.Z) + ")";
        }
    }
}
