/*
 * Holds polyline data as plain arrays and lists so it can go through .NET ISerializable
 * serialization, and converts it back to AutoCAD geometry types. The data constructor turns each
 * Point2d into a double array. GetObjectData writes five named values, and the serialization
 * constructor reads them back under the same keys. The Get methods then rebuild Point2d and
 * Matrix3d values from the stored arrays.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Acad_Tool
{
   [Serializable]
   public class ExternalPolyline :System.Runtime.Serialization.ISerializable
    {
        public ExternalPolyline()
        {

        }
        //API data to serialized data
        public ExternalPolyline(string name,List<List<Point2d>> points,List<List<double>> segmentBudge, List<double[]> transMat_Array, List<double> elevs)
        {
            Name = name;
            // Each inner list is one polyline, and each point becomes an array of X and Y, so
            // (3,4) is stored as {3,4}.
            polyPoints = points.ConvertAll(line => line.ConvertAll(p => p.ToArray()));
            // These lists are stored by reference rather than copied, so later changes the caller
            // makes to them show up in this object.
            budges = segmentBudge;
            transMat = transMat_Array;
            elevations = elevs;
        }
        public string Name { get; set; }
        public List<double[]> transMat { get; set; }
        public List<List<double[]>> polyPoints { get; set; }
        public List<List<double>> budges { get; set; }
        public List<double> elevations { get; set; }

        /// <summary>
        /// Each key here must match the one read in the serialization constructor below, or reading
        /// that value throws.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("Name", this.Name);
            info.AddValue("polyPoints", this.polyPoints);
            info.AddValue("budges", this.budges);
            info.AddValue("transMat", this.transMat);
            info.AddValue("elevations", this.elevations);

        }
        public ExternalPolyline(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            this.Name = (string)info.GetValue("Name", typeof(string));
            this.polyPoints = (List<List<double[]>>)info.GetValue("polyPoints", typeof(List<List<double[]>>));
            this.budges = (List<List<double>>)info.GetValue("budges", typeof(List<List<double>>));
            this.transMat = (List<double[]>)info.GetValue("transMat", typeof(List<double[]>));
            this.elevations = (List<double>)info.GetValue("elevations", typeof(List<double>));
        }

        public List<List<Point2d>> GetPoints() => polyPoints.ConvertAll(line => line.ConvertAll(p => new Point2d(p)));

        public List<List<double>> GetBudges() => budges;
        /// <summary>
        /// Each stored array is passed to the Matrix3d constructor, so it must hold the 16 values
        /// of a 4x4 matrix.
        /// </summary>
        public List<Matrix3d> GetMatrix() => transMat.ConvertAll(mat => new Matrix3d(mat));
        public List<double> GetElevations() => elevations;
    }
}
