// Stand-in for the Intel XeSS plug-in (Intel.XeSSDebug): not the upscaler; the debug network-model choice that the
// debug library's imports name.
namespace Intel
{
    public static class XeSSDebug
    {
        public enum xess_network_model_t
        {
            XESS_NETWORK_MODEL_KPSS = 0,
            XESS_NETWORK_MODEL_SPLAT = 1,
            XESS_NETWORK_MODEL_3 = 2,
            XESS_NETWORK_MODEL_4 = 3,
            XESS_NETWORK_MODEL_5 = 4,
            XESS_NETWORK_MODEL_6 = 5,
        }
    }
}
