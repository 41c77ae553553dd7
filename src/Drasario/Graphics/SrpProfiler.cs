/*
 * Declares a marker class whose static Create, Destroy, Begin, End, BeginSafe and EndSafe take it
 * by ref and do nothing, and whose IsValid returns true for any argument, including null.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace Drasario.Graphics
{
    public class DrasarioSRPProfileMarker
    {
        public static void    Create(ref DrasarioSRPProfileMarker marker, string name)
        {
        }

        public static void    Destroy(ref DrasarioSRPProfileMarker marker)
        {
        }

        public static bool    IsValid(DrasarioSRPProfileMarker marker)
        {
         
            return true;
        }

        public static void    Begin(ref DrasarioSRPProfileMarker marker, CommandBuffer cmdBuffer)
        {
        }
        
        public static void    End(ref DrasarioSRPProfileMarker marker,   CommandBuffer cmdBuffer)
        {
        }

        public static void    BeginSafe(ref DrasarioSRPProfileMarker marker, CommandBuffer cmdBuffer)
        {
        }

        public static void    EndSafe(ref DrasarioSRPProfileMarker marker,   CommandBuffer cmdBuffer)
        {
        }
    }

    /// <summary>
    /// Passes itself as T, so DrasarioSRPProfiler.IsEnabled resolves to the base's static method,
    /// which returns false; its own Update does nothing.
    /// </summary>
    public class DrasarioSRPProfiler : GraphicsModuleDebugger<DrasarioSRPProfiler>
    {
        public void Update()
        {
        }
    }
}
