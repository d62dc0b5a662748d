// Stand-in for AutoCAD's managed API (not Autodesk's code): Colors.Color, ColorMethod and the ACI palette.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        ByPen = 196,
        Foreground = 197,
        LayerOff = 198,
        LayerFrozen = 199,
        None = 200,
    }

    [Serializable]
    public sealed partial class Color
    {
        private readonly ColorMethod method;
        private readonly short index;
        private readonly byte red;
        private readonly byte green;
        private readonly byte blue;

        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            this.method = method;
            this.index = index;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            switch (colorMethod)
            {
                case ColorMethod.ByLayer:
                    return new Color(colorMethod, 256, 255, 255, 255);
                case ColorMethod.ByBlock:
                    return new Color(colorMethod, 0, 255, 255, 255);
                case ColorMethod.Foreground:
                    return new Color(colorMethod, 7, 255, 255, 255);
                case ColorMethod.None:
                    return new Color(colorMethod, 257, 0, 0, 0);
                case ColorMethod.ByAci:
                case ColorMethod.ByPen:
                    if (colorIndex == 256)
                    {
                        return FromColorIndex(ColorMethod.ByLayer, 256);
                    }
                    if (colorIndex == 0)
                    {
                        return FromColorIndex(ColorMethod.ByBlock, 0);
                    }
                    if (colorIndex < 0 || colorIndex > 257)
                    {
                        throw new ArgumentOutOfRangeException(nameof(colorIndex));
                    }
                    byte[] rgb = AciToRgb(colorIndex);
                    return new Color(colorMethod, colorIndex, rgb[0], rgb[1], rgb[2]);
                default:
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            }
        }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, NearestAci(red, green, blue), red, green, blue);
        }

        public short ColorIndex => index;

        public bool IsByLayer => method == ColorMethod.ByLayer;

        public bool IsByBlock => method == ColorMethod.ByBlock;

        public override string ToString()
        {
            switch (method)
            {
                case ColorMethod.ByLayer:
                    return "BYLAYER";
                case ColorMethod.ByBlock:
                    return "BYBLOCK";
                case ColorMethod.ByColor:
                    return red + "," + green + "," + blue;
                case ColorMethod.None:
                    return "NONE";
                default:
                    return index.ToString();
            }
        }

        public override bool Equals(object obj)
        {
            Color other = obj as Color;
            return other != null && other.method == method && other.index == index
                && other.red == red && other.green == green && other.blue == blue;
        }

        public override int GetHashCode()
        {
            return ((int)method * 397) ^ (index << 24) ^ (red << 16) ^ (green << 8) ^ blue;
        }

        public static bool operator ==(Color a, Color b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Color a, Color b)
        {
            return !(a == b);
        }

        // AutoCAD Color Index palette: 1-9 named, 10-249 hue wheel (24 hues x 5 shades x full/half saturation), 250-255 greys.
        internal static byte[] AciToRgb(int aci)
        {
            switch (aci)
            {
                case 1: return new byte[] { 255, 0, 0 };
                case 2: return new byte[] { 255, 255, 0 };
                case 3: return new byte[] { 0, 255, 0 };
                case 4: return new byte[] { 0, 255, 255 };
                case 5: return new byte[] { 0, 0, 255 };
                case 6: return new byte[] { 255, 0, 255 };
                case 7: return new byte[] { 255, 255, 255 };
                case 8: return new byte[] { 128, 128, 128 };
                case 9: return new byte[] { 192, 192, 192 };
            }
            if (aci >= 250 && aci <= 255)
            {
                byte g = (byte)new[] { 51, 91, 132, 173, 214, 255 }[aci - 250];
                return new[] { g, g, g };
            }
            if (aci < 10 || aci > 249)
            {
                return new byte[] { 255, 255, 255 };
            }
            double hue = (aci / 10 - 1) * 15.0;
            int shade = aci % 10;
            double value = new[] { 255.0, 204.0, 153.0, 127.0, 76.0 }[shade / 2];
            bool half = shade % 2 == 1;
            double[] c = new double[3];
            for (int i = 0; i < 3; i++)
            {
                double h = (hue - i * 120.0 + 360.0) % 360.0;
                if (h > 180.0)
                {
                    h = 360.0 - h;
                }
                double k = h <= 60.0 ? 1.0 : h >= 120.0 ? 0.0 : (120.0 - h) / 60.0;
                c[i] = half ? 0.5 + 0.5 * k : k;
            }
            return new[] { (byte)Math.Floor(value * c[0]), (byte)Math.Floor(value * c[1]), (byte)Math.Floor(value * c[2]) };
        }

        internal static short NearestAci(byte r, byte g, byte b)
        {
            short best = 7;
            int bestDist = int.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                byte[] c = AciToRgb(i);
                int d = (c[0] - r) * (c[0] - r) + (c[1] - g) * (c[1] - g) + (c[2] - b) * (c[2] - b);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }
    }
}
