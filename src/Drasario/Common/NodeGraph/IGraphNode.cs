/*
 * Combines node and graph into a composite node that adds, fetches and removes child nodes and
 * links by index, and builds a dictionary between link points.
 */
using System.Collections.Generic;

using Drasario.Common.Graph;

namespace Drasario.Common.NodeGraph
{
    public interface IGraphNode : INode, IGraph
    {
        INode GetNode(int nodeIndex);

        int AddNode(INode node);

        void RemoveNode(int nodeIndex);

        int GetLinkCount();

        NodeLink GetLink(int linkIndex);

        void AddLink(NodeLink link);

        void RemoveLink(int linkIndex);

        Dictionary<NodeLinkPoint, NodeLinkPoint> ComputeInputToOutputDictionary();
    }
}
