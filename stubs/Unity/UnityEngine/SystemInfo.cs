// Stand-in for the Unity engine (UnityEngine.SystemInfo): not the engine; the machine's figures where .NET knows
// them, and a machine with no graphics device otherwise. Partial: the rendering area adds the members typed with
// its own types (graphicsDeviceType, IsFormatSupported, ...).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        static string s_DeviceId;
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId != null) return s_DeviceId;
                var h = Hash128.Compute(Environment.MachineName + "/" + Environment.UserName);
                s_DeviceId = h.ToString() + "00000000";
                return s_DeviceId;
            }
        }
        public static string deviceModel => "Stand-in PC";
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "Stand-in";
        public static int graphicsDeviceVendorID => 0;
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static bool usesReversedZBuffer => true;
        public static bool supportsAsyncCompute => false;
        public static bool supportsRayTracing => false;
        public static bool supportsMultiview => false;
        public static bool supportsGyroscope => false;
        public static bool supportsAccelerometer => false;
        public static int maxTexture3DSize => 2048;
        public static int constantBufferOffsetAlignment => 256;
    }
}
