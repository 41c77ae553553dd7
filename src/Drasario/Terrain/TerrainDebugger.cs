/*
 * Empty terrain debugger class; all behaviour comes from GraphicsModuleDebugger with this class as
 * its type argument.
 */
using System;
using Drasario.Common;
using Drasario.Graphics;
using UnityEngine;
using UnityEngine.Assertions;
using Object = UnityEngine.Object;

namespace Drasario.Terrain
{
    public class TerrainDebugger : GraphicsModuleDebugger<TerrainDebugger>
    {
    }
}
