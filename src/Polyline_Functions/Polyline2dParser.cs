/*
 * Turns a lightweight polyline into C# source text that rebuilds it: one AddVertexAt call per
 * vertex with its point and bulge, plus a Closed line when the polyline is closed.
 */
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Polyline_Functions
{
    public static class Polyline2dParser
    {
        public static string GenerateCode(ObjectId id)
        {
            StringBuilder code = new StringBuilder();
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                // An id that is not a Polyline gives an empty string.
                if (tr.GetObject(id, OpenMode.ForRead) is Polyline pline)
                {
                    code.Append("\nPolyline poly = new Polyline();");
                    for (int i = 0; i < pline.NumberOfVertices; i++)
                    {
                        Point2d pt = pline.GetPoint2dAt(i);
                        // InvariantCulture writes a dot as the decimal sign, so the output reads
                        // as C# under any locale; start and end widths are written as 0, so only
                        // points and bulges carry over.
                        code.Append(string.Format(CultureInfo.InvariantCulture,
                            "\npoly.AddVertexAt({0}, new Point2d({1}, {2}), {3}, 0, 0);", i, pt.X, pt.Y, pline.GetBulgeAt(i)));
                    }
                    if (pline.Closed)
                    {
                        code.Append("\npoly.Closed = true;");
                    }
                }

                tr.Commit();
            }

            return code.ToString();
        }
    }
}
