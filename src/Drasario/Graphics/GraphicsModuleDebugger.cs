/*
 * Generic base that implements Unity's IDebugData, with each subclass passing itself as T; the
 * static IsEnabled returns false, GetReset returns null, and the constructor is protected.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

using Drasario.Common;

namespace Drasario.Graphics
{
    public abstract class GraphicsModuleDebugger<T> : UnityEngine.Rendering.IDebugData
        where T : class, new()
    {
        public static bool IsEnabled()
        {

            return false;
        }

        public Action GetReset()
        {

            return null;
        }

        protected GraphicsModuleDebugger()
        {
        }
    }
}
