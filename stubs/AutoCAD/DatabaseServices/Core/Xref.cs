// Stand-in for AutoCAD's managed API (not Autodesk's code): the external reference graph and reloading of xrefs.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum XrefNotificationStatus
    {
        XrefNotifyNone = 0,
        XrefNotifyResolvedMatch = 1,
        XrefNotifyResolvedElsewhere = 2,
        XrefNotifyResolvedWithUpdate = 3,
        XrefNotifyResolvedUpdateAvailable = 4,
    }

    public partial class GraphNode
    {
        private readonly List<GraphNode> outgoing = new List<GraphNode>();

        public int NumOut => outgoing.Count;

        public GraphNode Out(int index)
        {
            return outgoing[index];
        }

        internal void AddOut(GraphNode node)
        {
            outgoing.Add(node);
        }
    }

    public partial class XrefGraphNode : GraphNode
    {
        internal XrefGraphNode(string name, ObjectId blockTableRecordId, XrefStatus status, XrefNotificationStatus notification)
        {
            Name = name;
            BlockTableRecordId = blockTableRecordId;
            XrefStatus = status;
            XrefNotificationStatus = notification;
        }

        public string Name { get; }

        public ObjectId BlockTableRecordId { get; }

        public XrefStatus XrefStatus { get; }

        public XrefNotificationStatus XrefNotificationStatus { get; }
    }

    public partial class XrefGraph
    {
        internal XrefGraph(GraphNode root)
        {
            RootNode = root;
        }

        public GraphNode RootNode { get; }
    }

    public partial class BlockTableRecord
    {
        private DateTime xrefLoadedUtc;

        // Whether the xref's file changed after the block was last loaded from it.
        internal XrefNotificationStatus XrefNotification => XrefStatus != XrefStatus.Resolved ? XrefNotificationStatus.XrefNotifyNone
            : File.GetLastWriteTimeUtc(PathName) > xrefLoadedUtc ? XrefNotificationStatus.XrefNotifyResolvedUpdateAvailable
            : XrefNotificationStatus.XrefNotifyResolvedMatch;

        internal void MarkXrefLoaded()
        {
            xrefLoadedUtc = File.GetLastWriteTimeUtc(PathName);
        }
    }

    public partial class Database
    {
        // The host drawing as root, with one node for every external reference block it holds.
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            // The includeGhosts flag is ignored, and only xref blocks held directly by this
            // drawing become nodes, each a direct child of the root. AutoCAD's graph also holds
            // the xrefs nested inside those drawings.
            XrefGraphNode root = new XrefGraphNode(Path.GetFileNameWithoutExtension(Filename), ObjectId.Null, XrefStatus.Resolved, XrefNotificationStatus.XrefNotifyNone);
            foreach (ObjectId id in (BlockTable)BlockTableId.DBObject)
            {
                BlockTableRecord block = (BlockTableRecord)id.DBObject;
                if (block.IsFromExternalReference)
                {
                    root.AddOut(new XrefGraphNode(block.Name, id, block.XrefStatus, block.XrefNotification));
                }
            }
            return new XrefGraph(root);
        }

        // Reads each xref's drawing again into its block.
        public void ReloadXrefs(ObjectIdCollection xrefBlockTableRecordIds)
        {
            foreach (ObjectId id in xrefBlockTableRecordIds)
            {
                BlockTableRecord block = id.DBObject as BlockTableRecord;
                if (block == null || !block.IsFromExternalReference)
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidInput);
                }
                if (block.XrefStatus != XrefStatus.Resolved)
                {
                    continue;
                }
                using (Database source = new Database(false, true))
                {
                    source.ReadDwgFile(block.PathName, FileShare.Read, true, null);
                    LoadBlock(block, source);
                }
                block.MarkXrefLoaded();
            }
        }
    }
}
