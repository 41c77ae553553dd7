/*
 * Self-typed GraphicsModuleDebugger subclass with one root marker string and six strings nested
 * under it with a slash: radiance cache update, direct trace, direct denoise, indirect trace,
 * indirect denoise and recomposition, in that order.
 */
namespace Drasario.Graphics
{
    public class RealTimePathTracingDebugger : GraphicsModuleDebugger<RealTimePathTracingDebugger>
    {
        public static readonly string MarkerName = "RealTime PathTracer";
        public static readonly string MarkerRadianceCacheName = "RealTime PathTracer/Radiance Cache Update";
        public static readonly string MarkerDirectTraceName = "RealTime PathTracer/Direct Trace";
        public static readonly string MarkerDirectDenoiseName = "RealTime PathTracer/Direct Denoise";
        public static readonly string MarkerIndirectTraceName = "RealTime PathTracer/Indirect Trace";
        public static readonly string MarkerIndirectDenoiseName = "RealTime PathTracer/Indirect Denoise";
        public static readonly string MarkerRecompositionName = "RealTime PathTracer/Recomposition";
    }
}
