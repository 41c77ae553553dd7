// Stand-in for namespaces the game imports without naming any of their types (UnityEngine.Rendering.RenderGraphModule,
// UnityEngine.Experimental.Rendering.RenderGraphModule, UnityEngine.Rendering.HighDefinition, UnityEngine.Rendering.Evolution,
// UnityEngine.Rendering.Helpers, UnityEngine.XR): not the engine; each holds only an internal marker so that the
// `using` directives resolve.
namespace UnityEngine.Rendering.RenderGraphModule { internal static class NamespaceMarker { } }
namespace UnityEngine.Experimental.Rendering.RenderGraphModule { internal static class NamespaceMarker { } }
namespace UnityEngine.Rendering.HighDefinition { internal static class NamespaceMarker { } }
namespace UnityEngine.Rendering.Evolution { internal static class NamespaceMarker { } }
namespace UnityEngine.Rendering.Helpers { internal static class NamespaceMarker { } }
namespace UnityEngine.XR { internal static class NamespaceMarker { } }
