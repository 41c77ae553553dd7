/*
 * Specializes the generic module debugger for water, with the marker name Water.
 */
using UnityEngine;
using Drasario.Graphics;

namespace Drasario.GCU3.Graphics
{
    public class GCU3WaterDebugger : GraphicsModuleDebugger<GCU3WaterDebugger>
    {
        public static readonly string MarkerName = "Water";

    }
}
