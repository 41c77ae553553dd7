/*
 * Plain enums for lights, frame buffering, frustum test results, impostors, reflection probes and
 * native fallback, with no behavior of their own.
 */
namespace Drasario.Graphics
{
    public enum DrasarioLightType
    {
        /// <summary>
        /// Explicit numbers 0 to 3 keep each type's integer fixed even if the members are
        /// reordered.
        /// </summary>
        Directional = 0,
        Spot = 1,
        Point = 2,
        Area = 3,
        /// <summary>
        /// Unknown is int.MaxValue, so it stays apart from the numbered types.
        /// </summary>
        Unknown = int.MaxValue
    }

    public enum FrameBuffering
    {
        /// <summary>
        /// Values are implicit and start at 0, so Single is 0, Double 1 and Triple 2; reordering
        /// the members changes these numbers.
        /// </summary>
        Single,
        Double,
        Triple
    }

    public enum FrustumIntersectionResult
    {
        Inside,
        Outside,
        Intersecting
    }

    public enum ImpostorTextureResolution
    {
        Full,
        Half,
        Quarter
    }

    public enum ImpostorType
    {
        Billboard,
        Horizontal,
        HemiOctahedron,
        Octahedron,
        Spherical
    }

    public enum LightAreaShapeType
    {
        /// <summary>
        /// Rectangle is the only member, so a default or zeroed value is always Rectangle.
        /// </summary>
        Rectangle
    }

    public enum LightConductorType
    {
        Fluorescent,
        LED,
        Halogen,
        Incandescent
    }

    public enum LightUnit
    {
        Lumen,
        Lux,
        Candela,
        Nit,
        Watt,
        Irradiance,
        RadiantIntensity,
        Radiance
    }

    public enum NativeFallbackFlags
    {
        /// <summary>
        /// None is 0, so a default value forces nothing; the type carries no Flags attribute.
        /// </summary>
        None = 0,
        ForceUnity = 1
    }

    public enum NativeFallbackType
    {
        Native,
        Unity
    }

    public enum ReflectionProbeBindingMode
    {
        Local,
        Global,
        Custom
    }

    public enum ReflectionProbeGenerationMode
    {
        Custom,
        Offline,
        Runtime
    }

    public enum ReflectionProbeRefreshMode
    {
        OnStart,
        EveryFrame
    }

    public enum ReflectionProbeTextureFormat
    {
        /// <summary>
        /// LDR has the implicit value 0, so a default texture format is LDR.
        /// </summary>
        LDR,
        HDR_32bits,
        HDR_64bits
    }

    /// <summary>
    /// Values are the divisor of full size: Half 2, Quarter 4. Example: 512 at Half gives 256.
    /// </summary>
    public enum ReflectionProbeTextureResolution
    {
        Full = 1,
        Half = 2,
        Quarter = 4
    }
}
