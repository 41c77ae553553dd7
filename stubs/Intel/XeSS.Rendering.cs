// Stand-in for the Intel XeSS plug-in (Intel.XeSS, its render-side calls): not the upscaler; with no supported
// device nothing is recorded into the command buffer and every call answers XESS_RESULT_ERROR_UNSUPPORTED_DEVICE.
using UnityEngine.Rendering;

namespace Intel
{
    public static partial class XeSS
    {
        public sealed partial class xess_context_handle_t
        {
            public xess_context_handle_t(GraphicsDeviceType deviceType) { this.deviceType = deviceType; }

            public GraphicsDeviceType deviceType { get; }
        }

        public static xess_result_t xessInitialize(xess_context_handle_t context, CommandBuffer commandBuffer, xess_init_params_t initParams) => Unsupported;

        public static xess_result_t xessExecute(xess_context_handle_t context, CommandBuffer commandBuffer, xess_execute_params_t executeParams) => Unsupported;

        public static xess_result_t xessDestroyContext(xess_context_handle_t context, bool useCommandBuffer, CommandBuffer commandBuffer) => Unsupported;
    }
}
