// Stand-in for AutoCAD's managed API (not Autodesk's code): RXClass, RXObject and DisposableWrapper.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    [Serializable]
    public abstract partial class DisposableWrapper : IDisposable
    {
        [NonSerialized]
        private bool isDisposed;

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            isDisposed = true;
            DeleteUnmanagedObject();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does nothing in this stub, as no native object stands behind these wrappers. In AutoCAD,
        /// disposing a wrapper frees the native object it holds.
        /// </summary>
        protected virtual void DeleteUnmanagedObject()
        {
        }
    }

    [Serializable]
    public abstract partial class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type)
        {
            return RXClass.GetClass(type);
        }
    }

    public sealed partial class RXClass
    {
        // .NET type name -> (ObjectARX class name, DXF name)
        private static readonly Dictionary<string, string[]> names = new Dictionary<string, string[]>
        {
            { "RXObject", new[] { "AcRxObject", "" } },
            { "DBObject", new[] { "AcDbObject", "" } },
            { "Entity", new[] { "AcDbEntity", "" } },
            { "Curve", new[] { "AcDbCurve", "" } },
            { "Line", new[] { "AcDbLine", "LINE" } },
            { "Circle", new[] { "AcDbCircle", "CIRCLE" } },
            { "Arc", new[] { "AcDbArc", "ARC" } },
            { "Ellipse", new[] { "AcDbEllipse", "ELLIPSE" } },
            { "Spline", new[] { "AcDbSpline", "SPLINE" } },
            { "Polyline", new[] { "AcDbPolyline", "LWPOLYLINE" } },
            { "Polyline2d", new[] { "AcDb2dPolyline", "POLYLINE" } },
            { "Polyline3d", new[] { "AcDb3dPolyline", "POLYLINE" } },
            { "Vertex2d", new[] { "AcDb2dVertex", "VERTEX" } },
            { "PolylineVertex3d", new[] { "AcDb3dPolylineVertex", "VERTEX" } },
            { "DBPoint", new[] { "AcDbPoint", "POINT" } },
            { "BlockReference", new[] { "AcDbBlockReference", "INSERT" } },
            { "MInsertBlock", new[] { "AcDbMInsertBlock", "INSERT" } },
            { "Table", new[] { "AcDbTable", "ACAD_TABLE" } },
            { "Solid3d", new[] { "AcDb3dSolid", "3DSOLID" } },
            { "Region", new[] { "AcDbRegion", "REGION" } },
            { "Body", new[] { "AcDbBody", "BODY" } },
            { "Surface", new[] { "AcDbSurface", "SURFACE" } },
            { "Face", new[] { "AcDbFace", "3DFACE" } },
            { "Solid", new[] { "AcDbTrace", "SOLID" } },
            { "Hatch", new[] { "AcDbHatch", "HATCH" } },
            { "AttributeDefinition", new[] { "AcDbAttributeDefinition", "ATTDEF" } },
            { "AttributeReference", new[] { "AcDbAttribute", "ATTRIB" } },
            { "DBText", new[] { "AcDbText", "TEXT" } },
            { "MText", new[] { "AcDbMText", "MTEXT" } },
            { "MLeader", new[] { "AcDbMLeader", "MULTILEADER" } },
            { "Leader", new[] { "AcDbLeader", "LEADER" } },
            { "Dimension", new[] { "AcDbDimension", "DIMENSION" } },
            { "AlignedDimension", new[] { "AcDbAlignedDimension", "DIMENSION" } },
            { "RotatedDimension", new[] { "AcDbRotatedDimension", "DIMENSION" } },
            { "Viewport", new[] { "AcDbViewport", "VIEWPORT" } },
            { "Xrecord", new[] { "AcDbXrecord", "XRECORD" } },
            { "DBDictionary", new[] { "AcDbDictionary", "DICTIONARY" } },
            { "Group", new[] { "AcDbGroup", "GROUP" } },
            { "Layout", new[] { "AcDbLayout", "LAYOUT" } },
            { "SymbolTable", new[] { "AcDbSymbolTable", "" } },
            { "SymbolTableRecord", new[] { "AcDbSymbolTableRecord", "" } },
            { "BlockTable", new[] { "AcDbBlockTable", "TABLE" } },
            { "BlockTableRecord", new[] { "AcDbBlockTableRecord", "BLOCK_RECORD" } },
            { "LayerTable", new[] { "AcDbLayerTable", "TABLE" } },
            { "LayerTableRecord", new[] { "AcDbLayerTableRecord", "LAYER" } },
            { "LinetypeTable", new[] { "AcDbLinetypeTable", "TABLE" } },
            { "LinetypeTableRecord", new[] { "AcDbLinetypeTableRecord", "LTYPE" } },
            { "TextStyleTable", new[] { "AcDbTextStyleTable", "TABLE" } },
            { "TextStyleTableRecord", new[] { "AcDbTextStyleTableRecord", "STYLE" } },
            { "DimStyleTable", new[] { "AcDbDimStyleTable", "TABLE" } },
            { "DimStyleTableRecord", new[] { "AcDbDimStyleTableRecord", "DIMSTYLE" } },
            { "RegAppTable", new[] { "AcDbRegAppTable", "TABLE" } },
            { "RegAppTableRecord", new[] { "AcDbRegAppTableRecord", "APPID" } },
            { "UcsTable", new[] { "AcDbUCSTable", "TABLE" } },
            { "UcsTableRecord", new[] { "AcDbUCSTableRecord", "UCS" } },
            { "ViewportTable", new[] { "AcDbViewportTable", "TABLE" } },
            { "ViewportTableRecord", new[] { "AcDbViewportTableRecord", "VPORT" } },
            { "ViewTable", new[] { "AcDbViewTable", "TABLE" } },
            { "ViewTableRecord", new[] { "AcDbViewTableRecord", "VIEW" } },
        };

        private static readonly Dictionary<Type, RXClass> classes = new Dictionary<Type, RXClass>();

        private readonly Type type;

        private RXClass(Type type)
        {
            this.type = type;
            string[] entry;
            if (names.TryGetValue(type.Name, out entry) && type.Namespace != null && type.Namespace.StartsWith("Autodesk.AutoCAD"))
            {
                Name = entry[0];
                DxfName = entry[1];
            }
            else
            {
                Name = type.Name;
                DxfName = "";
                for (Type t = type.BaseType; t != null; t = t.BaseType)
                {
                    if (names.TryGetValue(t.Name, out entry) && entry[1] != "")
                    {
                        DxfName = entry[1];
                        break;
                    }
                }
            }
        }

        public string Name { get; }

        public string DxfName { get; }

        public static RXClass GetClass(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            lock (classes)
            {
                RXClass cls;
                if (!classes.TryGetValue(type, out cls))
                {
                    cls = new RXClass(type);
                    classes[type] = cls;
                }
                return cls;
            }
        }

        public bool IsDerivedFrom(RXClass other)
        {
            return other != null && other.type.IsAssignableFrom(type);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
