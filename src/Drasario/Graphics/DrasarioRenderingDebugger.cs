/*
 * Holds static rendering-debug entry points: a table pairing a type name with a second name, a
 * menu page path, a group index enum and two CommandBuffer delegate slots. As the code stands,
 * IsActive, PreRender and PostRender return false and PreUpdate and Update do nothing.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;

using Drasario.Common;

namespace Drasario.Graphics
{
    public static class DrasarioRenderingDebugger
    {
        /// <summary>
        /// Pairs the full type name of DebugUIDynamicValueTuple with a second name.
        /// </summary>
        static System.Tuple<string, string>[] _CustomEditors = new System.Tuple<string, string>[]
        {
            new System.Tuple<string, string>("Drasario.Graphics.DebugUIDynamicValueTuple", "DebugRuntimeUIDynamicValueTuple"),
        };

        static readonly string _DebugMenuPageName = "Rendering/Debugger";

        /// <summary>
        /// Explicit values start at 0, so callers can use them as array indices.
        /// </summary>
        public enum GroupIndex
        {
            HighPriority = 0,
            Global = 1,
            PostProcess = 2
        };

        public delegate void PostRenderDelegate(CommandBuffer cmdBuffer);

        /// <summary>
        /// Both delegate fields start null; a subscriber receives only the CommandBuffer.
        /// </summary>
        public static PostRenderDelegate OnRender = null;

        public static PostRenderDelegate NonVolatileOnRender = null;

        public static bool IsActive()
        {

            return false ;
        }

        public static void PreUpdate()
        {

        }

        public static void Update(bool isNewFrame)
        {

        }

        public static bool PreRender(CommandBuffer cmdBuffer, Camera camera)
        {

            return false;
        }

        public static bool PostRender(CommandBuffer cmdBuffer, Camera camera)
        {

            return false;
        }
    }
}
