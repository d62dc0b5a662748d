// Stand-in for AutoCAD's managed API (not Autodesk's code): DBText, AttributeDefinition, AttributeReference, MText and their text enums.
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode
    {
        TextLeft = 0,
        TextCenter = 1,
        TextRight = 2,
        TextAlign = 3,
        TextMid = 4,
        TextFit = 5,
    }

    public enum TextVerticalMode
    {
        TextBase = 0,
        TextBottom = 1,
        TextVerticalMid = 2,
        TextTop = 3,
    }

    public enum AttachmentPoint
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9,
        BaseLeft = 10,
        BaseCenter = 11,
        BaseRight = 12,
        BaseAlign = 13,
        BottomAlign = 14,
        MiddleAlign = 15,
        TopAlign = 16,
        BaseFit = 17,
        BottomFit = 18,
        MiddleFit = 19,
        TopFit = 20,
        BaseMid = 21,
        BottomMid = 22,
        MiddleMid = 23,
        TopMid = 24,
    }

    internal static class TextBox
    {
        // Character width taken as this share of the text height (the stand-in has no fonts).
        internal const double CharWidth = 0.8;

        // The corners of a text box (width w, height h, its lower left at offset dx, dy from the anchor) in world coordinates.
        internal static Extents3d Extents(Point3d anchor, double rotation, Vector3d normal, double w, double h, double dx, double dy)
        {
            Vector3d x = EntGeom.OcsDirection(rotation, normal);
            Vector3d y = normal.CrossProduct(x);
            Point3d corner = anchor + x * dx + y * dy;
            Extents3d? ext = null;
            ext = EntGeom.Add(ext, corner);
            ext = EntGeom.Add(ext, corner + x * w);
            ext = EntGeom.Add(ext, corner + y * h);
            return EntGeom.Add(ext, corner + x * w + y * h);
        }
    }

    [Serializable]
    public partial class DBText : Entity
    {
        private Point3d position;
        private Point3d alignmentPoint;
        private Vector3d normal = Vector3d.ZAxis;
        private double rotation;
        private double height;
        private double widthFactor = 1.0;
        private string textString = "";
        private ObjectId textStyleId;
        private TextHorizontalMode horizontalMode = TextHorizontalMode.TextLeft;
        private TextVerticalMode verticalMode = TextVerticalMode.TextBase;

        public DBText()
        {
        }

        public Point3d Position
        {
            get => position;
            set => position = value;
        }

        public double Rotation
        {
            get => rotation;
            set => rotation = value;
        }

        public double Height
        {
            get => height;
            set => height = value;
        }

        public double WidthFactor
        {
            get => widthFactor;
            set => widthFactor = value;
        }

        public string TextString
        {
            get => textString;
            set => textString = value ?? "";
        }

        public ObjectId TextStyleId
        {
            get => textStyleId;
            set => textStyleId = value;
        }

        public string TextStyleName => (textStyleId.DBObject as SymbolTableRecord)?.Name ?? "Standard";

        public override void SetDatabaseDefaults(Database db)
        {
            base.SetDatabaseDefaults(db);
            if (db != null)
            {
                textStyleId = db.Textstyle;
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Vector3d direction = EntGeom.OcsDirection(rotation, normal).TransformBy(transform);
            height *= EntGeom.PlaneScale(normal, transform);
            position = position.TransformBy(transform);
            alignmentPoint = alignmentPoint.TransformBy(transform);
            normal = EntGeom.TransformNormal(normal, transform);
            rotation = EntGeom.OcsAngle(direction, normal);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                double w = textString.Length * height * widthFactor * TextBox.CharWidth;
                if (horizontalMode == TextHorizontalMode.TextLeft && verticalMode == TextVerticalMode.TextBase)
                {
                    return TextBox.Extents(position, rotation, normal, w, height, 0, 0);
                }
                // TextAlign and TextFit are placed here like centred text on the alignment point,
                // with a width estimated from the character count; AutoCAD fits such text between
                // the position and the alignment point.
                double dx = horizontalMode == TextHorizontalMode.TextRight ? -w
                    : horizontalMode == TextHorizontalMode.TextLeft ? 0 : -w / 2;
                double dy = verticalMode == TextVerticalMode.TextTop ? -height
                    : verticalMode == TextVerticalMode.TextVerticalMid ? -height / 2 : 0;
                return TextBox.Extents(alignmentPoint, rotation, normal, w, height, dx, dy);
            }
        }

        internal void CopyTextTo(DBText other)
        {
            CopyPropertiesTo(other);
            other.position = position;
            other.alignmentPoint = alignmentPoint;
            other.normal = normal;
            other.rotation = rotation;
            other.height = height;
            other.widthFactor = widthFactor;
            other.textString = textString;
            other.textStyleId = textStyleId;
            other.horizontalMode = horizontalMode;
            other.verticalMode = verticalMode;
        }
    }

    [Serializable]
    public partial class AttributeDefinition : DBText
    {
        private string tag = "";
        private string prompt = "";
        private bool constant;
        private bool invisible;

        public AttributeDefinition()
        {
        }

        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        {
            Position = position;
            TextString = text;
            Tag = tag;
            Prompt = prompt;
            TextStyleId = style;
        }

        public string Tag
        {
            get => tag;
            set => tag = (value ?? "").ToUpperInvariant();
        }

        public string Prompt
        {
            get => prompt;
            set => prompt = value ?? "";
        }

        public bool Constant
        {
            get => constant;
            set => constant = value;
        }

        public bool Invisible
        {
            get => invisible;
            set => invisible = value;
        }
    }

    [Serializable]
    public partial class AttributeReference : DBText
    {
        private string tag = "";
        private bool invisible;

        public AttributeReference()
        {
        }

        public string Tag
        {
            get => tag;
            set => tag = (value ?? "").ToUpperInvariant();
        }

        public bool Invisible
        {
            get => invisible;
            set => invisible = value;
        }

        // Takes the definition's tag, text and properties, placed by the block reference's transform.
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            attributeDefinition.CopyTextTo(this);
            tag = attributeDefinition.Tag;
            invisible = attributeDefinition.Invisible;
            TransformBy(blockTransform);
        }
    }

    [Serializable]
    public partial class MText : Entity
    {
        private string contents = "";
        private Point3d location;
        private Vector3d normal = Vector3d.ZAxis;
        private double rotation;
        private double textHeight = 2.5;
        private double width;
        private AttachmentPoint attachment = AttachmentPoint.TopLeft;
        private ObjectId textStyleId;

        public MText()
        {
        }

        public string Contents
        {
            get => contents;
            set => contents = value ?? "";
        }

        public Point3d Location
        {
            get => location;
            set => location = value;
        }

        public override void SetDatabaseDefaults(Database db)
        {
            base.SetDatabaseDefaults(db);
            if (db != null)
            {
                textStyleId = db.Textstyle;
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Vector3d direction = EntGeom.OcsDirection(rotation, normal).TransformBy(transform);
            double scale = EntGeom.PlaneScale(normal, transform);
            textHeight *= scale;
            width *= scale;
            location = location.TransformBy(transform);
            normal = EntGeom.TransformNormal(normal, transform);
            rotation = EntGeom.OcsAngle(direction, normal);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                // The box is estimated from character counts, and only \P is read as a line break,
                // so other MText formatting codes count as characters in this stub; AutoCAD
                // measures the laid-out, formatted text.
                string[] lines = contents.Replace("\\P", "\n").Split('\n');
                int longest = 0;
                foreach (string l in lines)
                {
                    longest = Math.Max(longest, l.Length);
                }
                double w = width > 0 ? width : longest * textHeight * TextBox.CharWidth;
                double h = textHeight * (1 + (lines.Length - 1) * 5.0 / 3.0);
                int a = (int)attachment;
                int col = a <= 9 ? (a - 1) % 3 : 0;
                int row = a <= 9 ? (a - 1) / 3 : 0;
                return TextBox.Extents(location, rotation, normal, w, h, -w * col / 2, -h * (2 - row) / 2);
            }
        }
    }
}
