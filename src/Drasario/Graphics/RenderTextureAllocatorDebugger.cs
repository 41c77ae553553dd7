/*
 * Empty debugger type; its behaviour comes entirely from the GraphicsModuleDebugger base.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{

public class RenderTextureAllocatorDebugger : GraphicsModuleDebugger<RenderTextureAllocatorDebugger>
{
}

}
