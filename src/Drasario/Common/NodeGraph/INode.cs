/*
 * Graph node with input and output counts, an editable 2D position, a name, and a port ID for each
 * input or output index.
 */
using UnityEngine;

namespace Drasario.Common.NodeGraph
{
    public interface INode
    {
        int InputCount { get; }

        int OutputCount { get; }

        Vector2 Position { get; set; }

        string Name { get; }

        void Init(string name);

        int GetInputPortID(int inputIndex);

        int GetOutputPortID(int outputIndex);
    }
}
