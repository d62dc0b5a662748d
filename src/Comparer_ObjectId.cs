/*
 * Orders two block references by how far their insertion points lie from a fixed reference block,
 * so a list of ids can be sorted by distance.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace Acad_Tool
{
    public class Comparer_ObjectId
    {
        ObjectId _id;
        public Comparer_ObjectId(ObjectId id)
        {
            _id = id;
        }
        /// <summary>
        /// Returns 1 when id1 is farther from the reference block, -1 when it is nearer and 0 when
        /// both distances are equal. For example, distances 5 and 3 give 1, so id1 sorts after id2.
        /// The signature fits Comparison&lt;ObjectId&gt;.
        /// </summary>
        public int CompareDistance(ObjectId id1, ObjectId id2)
        {
            int result = 0;
            try
            {
                // Each call opens and commits its own transaction on the working database.
                using(Transaction tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    BlockReference center = tr.GetObject(_id, OpenMode.ForRead) as BlockReference;
                    BlockReference test1 = tr.GetObject(id1, OpenMode.ForRead) as BlockReference;
                    BlockReference test2 = tr.GetObject(id2, OpenMode.ForRead) as BlockReference;
                    Point3d pt_center = center.Position;
                    Point3d pt_test1 = test1.Position;
                    Point3d pt_test2 = test2.Position;
                    double d1 = pt_test1.DistanceTo(pt_center);
                    double d2 = pt_test2.DistanceTo(pt_center);
                    if (d1 > d2)
                    {
                        result = 1;
                    }
                    else if (d1 < d2)
                    {
                        result = -1;
                    }
                    if(test1 == null || test2 == null || center == null)
                    {
                        throw new InvalidOperationException();
                    }

                    tr.Commit();
                }
                
            } catch(Exception)
            {
                
            }
            return result;
        }
    }
}
