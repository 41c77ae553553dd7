/*
 * Anisotropic GGX microfacet functions in tangent space, with the surface normal along +z and
 * roughness given as alphaX and alphaY. Small trigonometric helpers read angles straight from
 * vector components. Lambda feeds the Smith masking terms G1 and G2. D is the normal distribution,
 * and PDF is the visible-normal density built from G1 and D. Sample draws visible normals by
 * stretching the view direction, sampling a warped disk on the hemisphere, and unstretching the
 * result.
 */
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// https://github.com/EpicGames/UnrealEngine/blob/8c57e13c4dcbb43dd7a8f650a0d9ad7e3cca627c/Engine/Shaders/Private/MonteCarlo.ush
    /// </summary>
    public struct TrowbridgeReitzDistribution
    {
        static float square(float x) => math.square(x);

        static float AbsCosTheta(float3 w) => math.abs(w.z);

        static float Cos2Theta(float3 w) => square(w.z);

        static float Sin2Theta(float3 w) => math.max(0f, 1f - Cos2Theta(w));

        static float SinTheta(float3 w) => math.sqrt(Sin2Theta(w));

        /// <summary>
        /// Infinite when z is 0; D and Lambda test for this and return 0.
        /// </summary>
        static float Tan2Theta(float3 w) => Sin2Theta(w) / Cos2Theta(w);

        static float CosPhi(float3 w)
        {
            var sinTheta = SinTheta(w);
            // At the pole phi is undefined, so it falls back to phi = 0.
            return sinTheta == 0.0f ? 1.0f : math.clamp(w.x / sinTheta, -1.0f, 1.0f);
        }

        static float SinPhi(float3 w)
        {
            var sinTheta = SinTheta(w);
            return sinTheta == 0.0f ? 0.0f : math.clamp(w.y / sinTheta, -1.0f, 1.0f);
        }

        static float Lambda(float3 w, float alphaX, float alphaY)
        {
            var tan2Theta = Tan2Theta(w);
            // Grazing directions, with z equal to 0, give Lambda 0; normal incidence gives
            // tan2Theta 0, Lambda 0 and G1 1.
            if (math.isinf(tan2Theta)) return 0.0f;

            var alpha2Tan2Theta = square(CosPhi(w) * alphaX) + square(SinPhi(w) * alphaY);

            return (math.sqrt(1.0f + alpha2Tan2Theta * tan2Theta) - 1.0f) / 2.0f;
        }

        public static float G1(float3 w, float alphaX, float alphaY)
        {
            return 1.0f / (1.0f + Lambda(w, alphaX, alphaY));
        }

        static float Dv(float3 wo, float3 wm, float alphaX, float alphaY)
        {
            // Visible-normal density: G1(wo) / |cos wo| times D(wm) times |wo · wm|.
            return G1(wo, alphaX, alphaY) / AbsCosTheta(wo) * D(wm, alphaX, alphaY) * math.abs(math.dot(wo, wm));
        }

        static float LengthSquared(float2 v) => square(v.x) + square(v.y);

        static float2 SampleUniformDiskPolar(float2 u)
        {
            var r = math.sqrt(u[0]);
            var phi = 2.0f * math.PI * u[1];

            return new float2(r * math.cos(phi), r * math.sin(phi));
        }

        /// <summary>
        /// Checks if a microfacet distribution with the given alpha values is effectively smooth, i.e. so close to
        /// a zero roughness smooth distribution that we treat it as smooth to remove numerical instability.
        /// </summary>
        /// <param name="alphaX">X axis roughness.</param>
        /// <param name="alphaY">Y axis roughness.</param>
        public static bool EffectivelySmooth(float alphaX, float alphaY)
        {
            return math.max(alphaX, alphaY) < 0.001f;
        }

        /// <summary>
        /// Smith's shadowing-masking function G_2.
        /// </summary>
        /// <param name="wo">Outgoing direction.</param>
        /// <param name="wi">Incoming direction.</param>
        /// <param name="alphaX">X axis roughness.</param>
        /// <param name="alphaY">Y axis roughness.</param>
        public static float G2(float3 wo, float3 wi, float alphaX, float alphaY)
        {
            return 1.0f / (1.0f + Lambda(wo, alphaX, alphaY) + Lambda(wi, alphaX, alphaY));
        }

        /// <summary>
        /// Anisotropic GGX microfacet distribution function.
        /// </summary>
        /// <param name="wm">Microfacet normal.</param>
        /// <param name="alphaX">X axis roughness.</param>
        /// <param name="alphaY">Y axis roughness.</param>
        public static float D(float3 wm, float alphaX, float alphaY)
        {
            var tan2Theta = Tan2Theta(wm);
            if (math.isinf(tan2Theta)) return 0.0f;

            var cos4Theta = square(Cos2Theta(wm));
            if (cos4Theta < 1e-16f) return 0.0f;

            var e = tan2Theta * (square(CosPhi(wm) / alphaX) + square(SinPhi(wm) / alphaY));

            // For wm = (0, 0, 1), tan2Theta and e are 0 and cos4Theta is 1, so D is 1 / (pi *
            // alphaX * alphaY); an alpha of 0.5 gives about 1.273.
            return 1.0f / (math.PI * alphaX * alphaY * cos4Theta * square(1.0f + e));
        }

        public static float PDF(float3 w, float3 wm, float alphaX, float alphaY)
        {
            return Dv(w, wm, alphaX, alphaY);
        }

        /// <summary>
        /// Using Heitz's method of VNDF sampling.
        /// </summary>
        public static float3 Sample(float3 wh, float2 sequence)
        {
            // Near +z the cross product with z vanishes, so the x axis serves as tangent.
            var tangent = wh.z < 0.99999f
                            ? math.normalize(math.cross(new float3(0.0f, 0.0f, 1.0f), wh))
                            : new float3(1.0f, 0.0f, 0.0f);
            var bitangent = math.cross(wh, tangent);

            float2 p = SampleUniformDiskPolar(sequence);
            float s = math.sqrt(1.0f - square(p.x));
            // Warps the disk so that it projects onto the visible hemisphere; when wh.z is 1 the
            // weight is 1 and p.y is unchanged.
            p.y = math.lerp(s, p.y, (1.0f + wh.z) / 2.0f);

            float pz = math.sqrt(math.max(0.0f, 1.0f - LengthSquared(new float2(p))));
            var wm = p.x * tangent + p.y * bitangent + pz * wh;
            return wm;
        }

        public static float3 Sample(float3 w, float alphaX, float alphaY, float2 prng)
        {
            // Stretches w to the unit-roughness configuration and mirrors it into the upper
            // hemisphere; alpha 0.5 turns (0.6, 0, 0.8) into about (0.351, 0, 0.937).
            var wh = math.normalize(new float3(alphaX * w.x, alphaY * w.y, w.z));
            if (wh.z < 0) wh = -wh;

            var res = Sample(wh, prng);
            // Unstretches back to the given roughness, with z kept at least 1e-6 so the normal
            // stays above the surface.
            return math.normalize(new float3(alphaX * res.x, alphaY * res.y, math.max(1e-6f, res.z)));
        }
    }
}
