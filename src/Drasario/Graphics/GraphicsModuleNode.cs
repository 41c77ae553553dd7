/*
 * Graph node that holds one graphics module and returns a fixed identifier; the framegraph reads
 * Module to create, prepare, run and destroy it.
 */
using UnityEngine;
using Drasario.Common.NodeGraph.Scriptable;

namespace Drasario.Graphics
{
    [System.Serializable]
    public class GraphicsModuleNode : Node
    {
        static readonly string Identifier = "Graphics Module Node";

        public static new void Initialize() {}

        [SerializeField] [HideInInspector] IGraphicsModule _module;
        [SerializeField] [HideInInspector] string _moduleID;

        public IGraphicsModule Module { get => _module; } 


        [SerializeField] [HideInInspector] int _selected = -1; // Only here to fix a bug when upgrading Drasario.

        GraphicsModuleNode()
        {
        }

        public override string GetIdentifier()
        {
            return Identifier;
        }
    }

}
