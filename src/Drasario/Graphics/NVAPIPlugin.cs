/*
 * Reports NVIDIA shader execution reordering support and binds the NVIDIA shader extension slot
 * for a ray tracing shader through native NVAPIPlugin calls. Support needs Direct3D 12 plus both
 * native checks, and short-circuiting means the native library is only queried on Direct3D 12.
 * SetupNVAPI binds a one-element int structured buffer under g_NvidiaExt, then sets the UAV slot
 * and logs an error if the native call returns false.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;
using System.Runtime.InteropServices;
using Unity.Collections;
namespace Drasario.Graphics
{
    public class NVAPIPlugin
    {
        public static int NvidiaExtProperty = Shader.PropertyToID("g_NvidiaExt");

        [DllImport("NVAPIPlugin")]
        private static extern bool NvAPI_IsShaderExecutionReorderingAPISupported();

        [DllImport("NVAPIPlugin")]
        private static extern bool NvAPI_IsShaderExecutionReorderingSupportedByGPU();

        [DllImport("NVAPIPlugin")]
        private static extern bool NvAPI_SetNvShaderExtnSlot(uint uavSlot);

        static bool IsAPISupported()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12;
        }

        public static bool IsShaderExecutionReorderingSupported
        {
            get
            {
                return IsAPISupported() && NvAPI_IsShaderExecutionReorderingAPISupported() && NvAPI_IsShaderExecutionReorderingSupportedByGPU();
            }
        }

        public static void SetupNVAPI(RayTracingShader rayTracingShader, uint uavSlot)
        {
            var nvidiaExtBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(int));
            nvidiaExtBuffer.name = "nvidiaExt";

            rayTracingShader.SetBuffer(NvidiaExtProperty, nvidiaExtBuffer);
            nvidiaExtBuffer.Release();

            if (!NvAPI_SetNvShaderExtnSlot(uavSlot))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("NVAPIPlugin", "NvAPI_SetNvShaderExtnSlot failed!");
            }
        }
    }
}
