// Stand-in for AutoCAD's managed API (not Autodesk's code): ResultBuffer, TypedValue and DxfCode.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Invalid = -9999,
        XDictionary = -6,
        PReactors = -5,
        Operator = -4,
        XDataStart = -3,
        FirstEntityId = -2,
        HeaderId = -2,
        End = -1,
        Start = 0,
        Text = 1,
        XRefPath = 1,
        ShapeName = 2,
        BlockName = 2,
        AttributeTag = 2,
        SymbolTableName = 2,
        SymbolTableRecordName = 2,
        AttributePrompt = 3,
        DimStyleName = 3,
        Description = 3,
        TextFontFile = 3,
        TextBigFontFile = 4,
        SymbolTableRecordComments = 4,
        Handle = 5,
        LinetypeName = 6,
        TextStyleName = 7,
        LayerName = 8,
        XCoordinate = 10,
        YCoordinate = 20,
        ZCoordinate = 30,
        Elevation = 38,
        Thickness = 39,
        Real = 40,
        TxtSize = 40,
        LinetypeScale = 48,
        Angle = 50,
        Visibility = 60,
        LayerLinetype = 61,
        Color = 62,
        Int16 = 70,
        Int32 = 90,
        Subclass = 100,
        ControlString = 102,
        Int64 = 160,
        NormalX = 210,
        NormalY = 220,
        NormalZ = 230,
        Int8 = 280,
        Bool = 290,
        BinaryChunk = 310,
        ArbitraryHandle = 320,
        SoftPointerId = 330,
        HardPointerId = 340,
        SoftOwnershipId = 350,
        HardOwnershipId = 360,
        LineWeight = 370,
        PlotStyleNameType = 380,
        PlotStyleNameId = 390,
        LayoutName = 410,
        ColorRgb = 420,
        ColorName = 430,
        Alpha = 440,
        Comment = 999,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003,
        ExtendedDataBinaryChunk = 1004,
        ExtendedDataHandle = 1005,
        ExtendedDataXCoordinate = 1010,
        ExtendedDataWorldXCoordinate = 1011,
        ExtendedDataWorldXDisp = 1012,
        ExtendedDataWorldXDir = 1013,
        ExtendedDataReal = 1040,
        ExtendedDataDist = 1041,
        ExtendedDataScale = 1042,
        ExtendedDataInteger16 = 1070,
        ExtendedDataInteger32 = 1071,
    }

    [Serializable]
    public partial struct TypedValue : IEquatable<TypedValue>
    {
        private readonly short typeCode;
        private readonly object value;

        public TypedValue(int typeCode, object value)
        {
            this.typeCode = (short)typeCode;
            this.value = value;
        }

        public short TypeCode => typeCode;

        public object Value => value;

        public bool Equals(TypedValue other)
        {
            return typeCode == other.typeCode && Equals(value, other.value);
        }

        public override bool Equals(object obj)
        {
            return obj is TypedValue && Equals((TypedValue)obj);
        }

        public override int GetHashCode()
        {
            return typeCode ^ (value == null ? 0 : value.GetHashCode());
        }

        public override string ToString()
        {
            return "(" + typeCode + "," + value + ")";
        }
    }

    [Serializable]
    public sealed partial class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> items = new List<TypedValue>();

        public ResultBuffer()
        {
        }

        public ResultBuffer(params TypedValue[] values)
        {
            items.AddRange(values);
        }

        public void Add(TypedValue value)
        {
            items.Add(value);
        }

        public TypedValue[] AsArray()
        {
            return items.ToArray();
        }

        public IEnumerator<TypedValue> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            ResultBuffer other = obj as ResultBuffer;
            if (other == null || other.items.Count != items.Count)
            {
                return false;
            }
            for (int i = 0; i < items.Count; i++)
            {
                if (!items[i].Equals(other.items[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return items.Count;
        }

        public override string ToString()
        {
            return "(" + string.Join(null, items) + ")";
        }
    }
}
