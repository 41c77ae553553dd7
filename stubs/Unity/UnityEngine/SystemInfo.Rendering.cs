// Stand-in for the Unity engine (UnityEngine.SystemInfo, the members typed with rendering types): not the engine;
// the null graphics device (no GPU, so no native graphics plug-in takes it), on which every format is supported and
// copied as is; no HDR display.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static HDRDisplaySupportFlags hdrDisplaySupportFlags => HDRDisplaySupportFlags.None;
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => format != GraphicsFormat.None;
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => format != GraphicsFormat.None;
        public static GraphicsFormat GetCompatibleFormat(GraphicsFormat format, FormatUsage usage) => format;
        public static GraphicsFormat GetCompatibleFormat(GraphicsFormat format, GraphicsFormatUsage usage) => format;
    }

}
