/*
 * Caches shader property IDs for the XeSS upscaler's bindings: jittered color, motion vectors,
 * depth and exposure inputs, plus the writable upscaled output texture.
 */
using UnityEngine;

namespace Intel
{
    internal static class XeSSShaderIDs
    {
        internal static readonly int SrvInputColor = Shader.PropertyToID("r_xess_input_color_jittered");
        internal static readonly int SrvInputMotionVectors = Shader.PropertyToID("r_xess_input_motion_vectors");
        internal static readonly int SrvInputDepth = Shader.PropertyToID("r_xess_input_depth");
        internal static readonly int SrvInputExposure = Shader.PropertyToID("r_xess_input_exposure");
        internal static readonly int UavUpscaledOutput = Shader.PropertyToID("rw_xess_upscaled_output");
    }
}
