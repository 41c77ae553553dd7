// Stand-in for the Unity engine (UnityEngine.SystemInfo): not the engine; the machine's figures where .NET knows
// them, and a machine with no graphics device otherwise. Partial: the rendering area adds the members typed with
// its own types (graphicsDeviceType, IsFormatSupported, ...).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }
    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }
    public enum BatteryStatus { Unknown = 0, Charging = 1, Discharging = 2, NotCharging = 3, Full = 4 }

    public static partial class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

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
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "Stand-in PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;

        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "Stand-in";
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsDeviceID => 0;
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 50;
        public static bool graphicsMultiThreaded => false;
        public static bool usesReversedZBuffer => true;
        public static bool supportsAsyncCompute => false;
        public static bool supportsComputeShaders => false;
        public static bool supportsRayTracing => false;
        public static bool supportsRayTracingShaders => false;
        public static bool supportsInlineRayTracing => false;
        public static bool supportsMultiview => false;
        public static bool supportsInstancing => false;
        public static bool supportsGyroscope => false;
        public static bool supportsAccelerometer => false;
        public static bool supportsLocationService => false;
        public static bool supportsVibration => false;
        public static bool supportsAudio => false;
        public static bool supportsAsyncGPUReadback => false;
        public static bool supportsGraphicsFence => false;
        public static bool supportsShadows => false;
        public static bool supportsMotionVectors => false;
        public static bool supports2DArrayTextures => false;
        public static bool supports3DTextures => false;
        public static bool supportsCubemapArrayTextures => false;
        public static bool supportsSparseTextures => false;
        public static bool supportsMipStreaming => false;
        public static bool supportsConservativeRaster => false;
        public static bool supportsMultisampleAutoResolve => false;
        public static bool supportsStoreAndResolveAction => false;
        public static bool supportsRenderTargetArrayIndexFromVertexShader => false;
        public static int supportedRenderTargetCount => 8;
        public static int supportsMultisampledTextures => 0;
        public static int maxTextureSize => 16384;
        public static int maxTexture3DSize => 2048;
        public static int maxTextureArraySlices => 2048;
        public static int maxCubemapSize => 16384;
        public static int maxComputeBufferInputsVertex => 0;
        public static int maxComputeWorkGroupSize => 0;
        public static int maxComputeWorkGroupSizeX => 0;
        public static int maxComputeWorkGroupSizeY => 0;
        public static int maxComputeWorkGroupSizeZ => 0;
        public static int constantBufferOffsetAlignment => 256;
        public static long maxGraphicsBufferSize => 1L << 31;
    }
}
