/*
 * Defines -1 as the handle value meaning "not registered with a manager".
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class GraphicsObjectHandle
    {
        public static readonly int Invalid = -1;
    }
}
