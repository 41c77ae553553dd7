using System;
using System.Linq;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct UniformDistribution
    {
        const float PI2 = 2.0f * Mathf.PI;

        static float square(float x)
        {
            return math.square(x);
        }

        /// <summary>
        /// Sample Uniform distribution on the unit hemisphere.
        /// </summary>
        /// <param name="u">Uniform random values on [0,1]^2.</param>
        /// <returns>A direction expressed in Shading space.</returns>
        public static float3 Sample(float2 u)
        {
            // Taking z straight from u gives a constant PDF of 1/(2π) over the hemisphere, so u[0]
            // must lie in [0,1].
            float z = u[0];
            // For u = (0.6, 0.25): r = 0.8 and phi = π/2, which gives the direction (0, 0.8, 0.6).
            float r = math.sqrt(1.0f - square(z));
            float phi = PI2 * u[1];
            return new float3(r * cos(phi), r * math.sin(phi), z);
        }

        /// <summary>
        /// The PDF of the Uniform distribution on the unit hemisphere.
        /// </summary>
        /// <returns>The constant value 1 / 2π</returns>
        public static float PDF()
        {
            return math.INV_PI * 0.5f;
        }
    }

    public struct CosineDistribution
    {
        /// <summary>
        /// Returns a uniformly-distributed sample on a 2D disk using a concentric
        /// mapping.  This mapping preserves area and stretches neighborhoods near
        /// the center the least.  Based on Peter Shirley's 'A Low Distortion Map
        /// Between Disk And Square'.
        /// </summary>
        public static float2 ConcentricSampleDisk(float2 u)
        {
            // map u to [-1, 1]^2 and handle degeneracy at the origin.
            float2 uOffset = 2.0f * u - 1.0f;
            // Returning early at the centre avoids the 0/0 in the angle ratios below.
            if (uOffset.x == 0.0f && uOffset.y == 0.0f)
            {
                return float2(0);
            }

            float theta;
            float r;
            // Picking the larger component as the radius keeps the divisor non-zero and maps each
            // square wedge onto a disk sector.
            if (math.abs(uOffset.x) > math.abs(uOffset.y))
            {
                r = uOffset.x;
                theta = math.PI / 4 * (uOffset.y / uOffset.x);
            }
            else
            {
                r = uOffset.y;
                theta = math.PI / 2 - math.PI / 4 * (uOffset.x / uOffset.y);
            }
            return r * new float2(math.cos(theta), math.sin(theta));
        }

        /// <summary>
        /// Sample Cosine distribution on the hemisphere
        /// </summary>
        public static float3 Sample(float2 sequence)
        {
            float2 p = ConcentricSampleDisk(sequence);
            // Projecting the disk point up to the hemisphere gives cosine-weighted directions; the
            // max guards against rounding pushing the value below zero.
            float z = math.sqrt(math.max(0, 1 - p.x * p.x - p.y * p.y));

            // When calculating cosine-weighted hemispherical marginals,
            // you need to integrate over cos(θ) and phi
            // giving you a unit disk from which you then perform the concentric
            // mapping to get sample positions in phi and cos(θ)

            return new float3(p.x, p.y, z);
        }

        /// <summary>
        /// Cosine distribution on the hemisphere.
        /// </summary>
        /// <param name="cosTheta">Cos(θ) in shading space of ω.</param>
        /// <returns>The PDF of ω.</returns>
        public static float PDF(float cosTheta)
        {
            // Negative cosTheta gives a negative value, so callers should pass directions in the
            // upper hemisphere.
            return cosTheta / math.PI;
        }
    }

    public struct GGXDistribution
    {
        static float square(float x)
        {
            return math.square(x);
        }

        /// <summary>
        /// Sample GGX distribution of normals.
        /// </summary>
        /// <param name="m">The micro normal in local space.</param>
        /// <param name="alphaX">The roughness of the surface for the x axis.</param>
        /// <param name="alphaY">The roughness of the surface for the y axis.</param>
        /// <returns>The value of the distribution.</returns>
        public static float D(float3 m, float alphaX, float alphaY)
        {
            // Anisotropic form: the roughness is applied per axis, so alphaX and alphaY must be
            // non-zero.
            float xD = m.x / alphaX;
            float yD = m.y / alphaY;
            // For m = (0,0,1) this reduces to 1/(π·alphaX·alphaY), e.g. alpha 0.5 on both axes
            // gives 4/π.
            return 1.0f / (math.PI * alphaX * alphaY * square(square(xD) + square(yD) + square(m.z)));
        }

        public static float DV(float3 m, float3 wo, float alphaX, float alphaY)
        {
            // Visible-normal density D_wo(m); wo.z must be non-zero.
            return G1(wo, alphaX, alphaY) * math.dot(wo, m) * D(m, alphaX, alphaY) / wo.z;
        }

        public static float Lambda(float3 wo, float alphaX, float alphaY)
        {
            float xL = alphaX * wo.x;
            float yL = alphaY * wo.y;

            // Divides by wo.z squared, so a grazing wo (z = 0) gives infinity and G1 goes to 0.
            return (math.sqrt(1.0f + (square(xL) + square(yL)) / square(wo.z)) - 1.0f) / 2.0f;
        }

        public static float G1(float3 wo, float alphaX, float alphaY)
        {
            return 1.0f / (1.0f + Lambda(wo, alphaX, alphaY));
        }

        public static float G2(float3 wo, float3 wi, float alphaX, float alphaY)
        {
            // Height-correlated form: one denominator shared by both directions instead of
            // G1(wo)·G1(wi).
            return 1.0f / (1.0f + Lambda(wo, alphaX, alphaY) + Lambda(wi, alphaX, alphaY));
        }

        public static float PDF(float3 wm, float3 wo, float alphaX, float alphaY)
        {
            // The reflection Jacobian converts the density from the half vector to the outgoing
            // direction.
            var jacobian = 1.0f / (4.0f * math.abs(dot(wo, wm)));
            return DV(wm, wo, alphaX, alphaY) * jacobian;
        }

        public static float PDF_VNDF_Bounded(float3 wm, float3 wo, float alphaX, float alphaY)
        {
            float d = D(wm, alphaX, alphaY);
            var temp = new float2(alphaX, alphaY) * wo.xy;
            float len2 = math.dot(temp, temp);
            float t = math.sqrt(len2 + wo.z * wo.z);
            // The bounded-cap PDF only applies above the hemisphere and must match the x term used
            // in Sample_VNDF_Bounded.
            if (wo.z >= 0.0f)
            {
                float k = math.saturate(math.min(alphaX, alphaY));
                float s = 1.0f + math.length(new float2(wo.x, wo.y));
                float a = k * k;
                float b = s * s;
                float x = (1 - a) * b / (b + a * wo.z * wo.z);
                return d / (2.0f * (x * wo.z + t));
            }

            // Else sample the distribution of visible normals for directions "below" the hemisphere
            // See Algorithm 2 of [EMMS 2021]
            else
            {
                // Below the hemisphere the sampler uses the plain cap, so len2 must be non-zero
                // here.
                return d * (t - wo.z) / (2.0f * len2);
            }
        }

        public static float3 Sample_VNDF_HemisphereEllipsoid(float3 Vh, float2 sequence)
        {
            // If Vh points straight up, any tangent works, so the x axis is used to avoid
            // normalizing a zero vector.
            float3 T1 = (Vh.x * Vh.x + Vh.y * Vh.y) > 0.0f ? new float3(-Vh.y, Vh.x, 0.0f) * math.rsqrt(Vh.x * Vh.x + Vh.y * Vh.y) : new float3(1.0f, 0.0f, 0.0f);
            float3 T2 = math.cross(Vh, T1);

            float r = math.sqrt(sequence.x);
            float phi = 2.0f * math.PI * sequence.y;
            float t1 = r * math.cos(phi);
            float t2 = r * math.sin(phi);
            // Warps t2 toward the projected-hemisphere boundary; at Vh.z = 1, s = 1 and the disk
            // sample is left unchanged.
            float s = 0.5f * (1.0f + Vh.z);
            t2 = (1.0f - s) * math.sqrt(1.0f - t1 * t1) + s * t2;

            return t1 * T1 + t2 * T2 + math.sqrt(math.max(0.0f, 1.0f - t1 * t1 - t2 * t2)) * Vh;
        }

        public static float Eval_VNDF_Ellipsoid(float3 wo, float3 wi, float alphaX, float alphaY, out float pdf)
        {
            float cosThetaO = wo.z;
            // Views below the surface give zero value and zero pdf.
            if (cosThetaO <= 0.0f)
            {
                pdf = 0.0f;
                return 0.0f;
            }

            float3 wm = math.normalize(wo + wi);

            // Continuted Masking - Smith Assumption
            // See Eqs(13,15) from [EMMS21]
            float jacobian = 1.0f / (4.0f * math.abs(math.dot(wo, wm)));
            // Same pdf as PDF(); the value returned uses G2, so the two carry different masking
            // terms.
            pdf = DV(wm, wo, alphaX, alphaY) * jacobian;
            // NOTE: for Smith, G1(wo) can be moved to the ray tracing code to improved MIS.
            return D(wm, alphaX, alphaY) * G2(wo, wi, alphaX, alphaY) / (4.0f * cosThetaO);
        }

        public static float3 Sample_VNDF_Ellipsoid(float3 V, float alpha_x, float alpha_y, float2 sequence)
        {
            float3 Vh = math.normalize(new float3(alpha_x * V.x, alpha_y * V.y, V.z));

            float3 Hemi = Sample_VNDF_HemisphereEllipsoid(Vh, sequence);

            // The max clamps any tiny negative z from rounding, so the normal stays in the upper
            // hemisphere.
            float3 Ne = math.normalize(new float3(alpha_x * Hemi.x, alpha_y * Hemi.y, math.max(0, Hemi.z)));

            return Ne;
        }

        /// <summary>
        ///  Sample the distribution of visible normals.
        /// </summary>
        public static float3 Sample_VNDF_HemisphereSphericalCaps(float3 Vh, float2 sequence)
        {

            // Sample a spherical cap in (-wi.z, 1]
            float phi = 2.0f * math.PI * sequence.x;
            // z is uniform on (-Vh.z, 1]; with sequence.y = 0 it is 1, and as sequence.y nears 1
            // it goes to -Vh.z.
            float z = math.mad(1.0f - sequence.y, 1.0f + Vh.z, -Vh.z);
            var sinTheta = math.sqrt(math.clamp(1.0f - z * z, 0.0f, 1.0f));
            float x = sinTheta * math.cos(phi);
            float y = sinTheta * math.sin(phi);
            float3 c = new float3(x, y, z);

            // A unit cap point offset by Vh gives a visible normal in the stretched space; it is
            // not unit length until it is unstretched.
            float3 Nh = c + Vh;

            return Nh;
        }

        public static float3 Sample_VNDF_SphericalCaps(float3 V, float alpha_x, float alpha_y, float2 sequence)
        {
            float3 Vh = math.normalize(new float3(alpha_x * V.x, alpha_y * V.y, V.z));

            // Sample a spherical cap in (-wi.z, 1]
            float3 Hemi = Sample_VNDF_HemisphereSphericalCaps(Vh, sequence);

            float3 Ne = math.normalize(new float3(alpha_x * Hemi.x, alpha_y * Hemi.y, math.max(0, Hemi.z)));

            return Ne;
        }

        /// <summary>
        /// Sample the distribution of visible normals.
        /// </summary>
        /// <param name="V">The view direction (in local space).</param>
        /// <param name="alpha_x">X roughness of the surface.</param>
        /// <param name="alpha_y">Y roughness of the surface.</param>
        /// <param name="sequence">Array of random numbers.</param>
        /// <returns>The outcoming direction.</returns>
        public static float3 Sample_VNDF_Bounded(float3 V, float alpha_x, float alpha_y, float2 sequence)
        {
            float3 Vh = math.normalize(new float3(alpha_x * V.x, alpha_y * V.y, V.z));

            float phi = 2.0f * math.PI * sequence.x;

            // Bounding shrinks the cap only for views above the surface; k is clamped to [0,1], so
            // x stays in (0,1].
            float k = math.saturate(math.min(alpha_x, alpha_y));
            float s = 1.0f + math.length(new float2(V.x, V.y));
            float a = k * k;
            float b = s * s;
            float x = (1 - a) * b / (b + a * V.z * V.z);

            // The lower cap bound rises from -Vh.z to -x·Vh.z, which cuts away normals that would
            // reflect below the surface.
            float z_M1 = V.z > 0.0f ? x * Vh.z : Vh.z;

            float z = math.mad(1.0f - sequence.y, 1.0f + z_M1, -z_M1);
            var sinTheta = math.sqrt(math.saturate(1.0f - z * z));
            float2 r = new float2(sinTheta * math.cos(phi), sinTheta * math.sin(phi));

            // Sample a spherical cap in (-wi.z, 1]
            float3 c = new float3(r.x, r.y, z);

            float3 Nh = c + Vh;

            // Unstretching with the roughness maps the sample back to a microfacet normal; unlike
            // the other samplers, z is not clamped here.
            float3 Ne = math.normalize(new float3(alpha_x * Nh.x, alpha_y * Nh.y, (Nh.z)));

            return Ne;
        }
    }

    public struct GGXIsotropicDistribution
    {
        /// <summary>
        ///  GGX microfacet distribution on the hemisphere.
        /// </summary>
        /// <param name="m">Local micro surface normal in spherical coordinates.</param>
        /// <returns>The PDF of the micro surface normal.</returns>
        public static float NDF(float3 m, float alpha)
        {
            // |cross(z, m)|² equals sin²θ, so a2 + (cosθ·alpha)² is the GGX denominator without
            // needing the tangent.
            float3 a = math.cross(new float3(0, 0, 1), m);
            float a2 = math.dot(a, a);
            float tanTheta = math.saturate(m.z) * alpha;
            float b = alpha / (a2 + tanTheta * tanTheta);
            // For m = (0,0,1): a2 = 0 and b = 1/alpha, giving 1/(π·alpha²).
            return b * b * math.INV_PI;
        }

        public static float Visibility(float NdotV, float NdotL, float alpha)
        {
            float alphaSq = alpha * alpha;

            // Height-correlated Smith visibility, which is G2 / (4·NdotL·NdotV); alpha is used
            // squared here.
            float a = NdotL * math.sqrt((NdotV - alphaSq * NdotV) * NdotV + alphaSq);
            float b = NdotV * math.sqrt((NdotL - alphaSq * NdotL) * NdotL + alphaSq);

            return 0.5f / (a + b);
        }

        /// <summary>
        /// Smith Shadowing Function G2.
        /// </summary>
        /// <param name="NdotV">Cosine of ω<sub>o</sub> in shading space.</param>
        /// <param name="NdotL">Cosine of ω<sub>i</sub> in shading space.</param>
        /// <param name="alpha">Surface roughness.</param>
        /// <returns>The result of the distribution.</returns>
        public static float G2(float NdotV, float NdotL, float alpha)
        {
            // Multiplying back by 4·NdotL·NdotV turns the visibility term into G2.
            return Visibility(NdotV, NdotL, alpha) * 4.0f * NdotL * NdotV;
        }

        public static float3 Sample(float2 sequence, float alpha)
        {
            float phi = sequence.x * 2 * math.PI;
            // sequence.y must be below 1, because 1 divides by zero and makes tanTheta infinite.
            float tanTheta = alpha * math.sqrt(sequence.y / (1 - sequence.y));
            float3 wm = new float3(tanTheta * math.cos(phi), tanTheta * math.sin(phi), 1);
            return math.normalize(wm);
        }

        /// <summary>
        /// Sample Pure Reflection Direction
        /// </summary>
        /// <param name="V">The incoint direciton on shading space.</param>
        /// <param name="sequence">Pseudo random numbers.</param>
        /// <param name="alpha">Surface roughness.</param>
        /// <returns>The reflection direction.</returns>
        public static float3 Sample(float3 V, float2 sequence, float alpha)
        {
            float3 wm = Sample(sequence, alpha);
            // Reflects V about the sampled half vector; V must point away from the surface.
            return math.normalize(-V + 2.0f * wm * math.dot(wm, V));
        }

        /// <summary>
        /// Eval GGX BRDF.
        /// </summary>
        /// <param name="wo">Direction of ω<sub>o</sub> in shading space.</param>
        /// <param name="wi">Direction of ω<sub>i</sub> in shading space.</param>
        /// <param name="alpha">Surface roughness.</param>
        /// <param name="pdf">Returned pdf value</param>
        /// <returns>The BRDF value</returns>
        public static float Eval(float3 wo, float3 wi, float alpha, out float pdf)
        {
            float cosThetaO = wo.z;
            if (cosThetaO <= 0)
            {
                pdf = 0;
                return 0;
            }

            // Compute half vector
            float3 wh = math.normalize(wo + wi);
            float cosThetaH = wh.z;
            float cosThetaI = wi.z;
            float cosThetaHO = math.dot(wh, wo);
            float D = NDF(wh, alpha);
            // wi below the surface is clamped to 0, which makes Gv 0 and so the BRDF value 0.
            float Gv = G2(cosThetaO, math.max(0, cosThetaI), alpha);
            // Normal-distribution pdf with the reflection Jacobian; abs keeps it non-negative when
            // wh faces away from wo.
            pdf = math.abs(D * cosThetaH / (4.0f * cosThetaHO));
            return D * Gv / (4.0f * cosThetaO);
        }

        public static float3 Eval(float3 wo, float3 wi, float3 f0, float alpha, out float pdf)
        {
            float cosThetaO = wo.z;
            if (cosThetaO <= 0)
            {
                pdf = 0;
                return 0;
            }

            // Compute half vector
            float3 wh = math.normalize(wo + wi);
            float cosThetaH = wh.z;
            float cosThetaI = wi.z;
            float cosThetaHO = math.dot(wh, wo);

            float3 F = Fresnel.Schlick(f0, wo, wh);
            float D = NDF(wh, alpha);
            float Gv = Visibility(cosThetaO, math.max(0, cosThetaI), alpha);

            pdf = math.abs(D * cosThetaH / (4.0f * cosThetaHO));

            // Visibility already divides by 4·NdotL·NdotV, so no further /4cosθ is applied, unlike
            // the scalar Eval.
            return D * F * Gv;
        }
    }
}
