/*
 * Reference CPU versions of BSDF sampling routines for checking path-traced shading. All
 * directions live in a local shading frame with z along the normal, which CreateTBNMatrices builds
 * from a world normal. Each SampleF routine turns a 2D random number into an incident direction
 * wi. It returns an estimator, the BSDF value times the cosine of wi divided by the sampling
 * density, together with lobe flags. The conductor routines return a zero estimator and Unset
 * flags when wi leaves the hemisphere of wo. BxDF stores one of these routines as a function
 * pointer so a caller can pick a model at runtime.
 */
using Unity.Burst;
using Unity.Mathematics;

namespace Drasario.Graphics.Pathtracing
{
    public static class PathTracingValidation
    {
        /// <summary>
        /// Each helper is true when any bit of its mask is set in f.
        /// </summary>
        public static bool IsReflective(BxDFFlags f) { return (f & BxDFFlags.Reflection) > 0; }
        public static bool IsTransmissive(BxDFFlags f) { return (f & BxDFFlags.Transmission) > 0; }
        public static bool IsDiffuse(BxDFFlags f) { return (f & BxDFFlags.Diffuse) > 0; }
        public static bool IsGlossy(BxDFFlags f) { return (f & BxDFFlags.Glossy) > 0; }
        public static bool IsSpecular(BxDFFlags f) { return (f & BxDFFlags.Specular) > 0; }
        /// <summary>
        /// True when either the diffuse or the glossy bit is present, whatever the other bits are.
        /// </summary>
        public static bool IsNonSpecular(BxDFFlags f) { return (f & (BxDFFlags.Diffuse | BxDFFlags.Glossy)) > 0; }

        /// <summary>
        /// The low five values are single bits, and the named combinations pair a scattering kind
        /// with reflection or transmission.
        /// </summary>
        public enum BxDFFlags
        {
            Unset = 0,

            Reflection = 1 << 0,
            Transmission = 1 << 1,
            Diffuse = 1 << 2,
            Glossy = 1 << 3,
            Specular = 1 << 4,

            DiffuseReflection = Reflection | Diffuse,
            DiffuseTransmission = Transmission | Diffuse,
            GlossyReflection = Reflection | Glossy,
            GlossyTransmission = Transmission | Glossy,
            SpecularReflection = Specular | Reflection,
            SpecularTransmission = Specular | Transmission,
            All = (Diffuse | Glossy | Specular | Reflection | Transmission)
        }

        /// <summary>
        /// f0 is the reflectance at normal incidence fed to Schlick Fresnel. linearRoughness is
        /// used as both ax and ay, which makes every conductor lobe isotropic.
        /// </summary>
        public struct BxDFParams
        {
            public float3 diffuseColor;
            public float3 f0;
            public float3 energyCompensation;
            public float linearRoughness;
        }

        /// <summary>
        /// The estimator already includes the cosine and the division by the density, so averaging
        /// estimators over samples approximates the reflected integral directly.
        /// </summary>
        public struct BSDFSample
        {
            public float3 estimator;
            public float3 wi;
            public BxDFFlags flags;
        }

        /// <summary>
        /// Valid only for directions expressed in the local frame, where z is the cosine to the
        /// normal.
        /// </summary>
        public static float AbsCosTheta(float3 w) { return math.abs(w.z); }
        /// <summary>
        /// The comparison is strict, so a direction lying in the surface plane (z = 0) is never in
        /// the same hemisphere.
        /// </summary>
        public static bool SameHemisphere(float3 w, float3 wp) { return w.z * wp.z > 0; }

        public static float3 ComputeTangent(float3 normal)
        {
            float3 tangent;
            // Either branch returns a unit vector orthogonal to the normal. Division is safe
            // because k is at least |z| in the first branch, and the second branch is reached only
            // when z is zero. For example, a normal of (0,0,1) gives k = 1 and a tangent of
            // (0,-1,0).
            if (math.abs(normal.z) > 0.0)
            {
                float k = math.sqrt(normal.y * normal.y + normal.z * normal.z);
                tangent = new float3(0.0f, -normal.z / k, normal.y / k);
            }
            else
            {
                float kp = math.sqrt(normal.x * normal.x + normal.y * normal.y);
                tangent = new float3(normal.y / kp, -normal.x / kp, 0.0f);
            }

            return tangent;
        }

        public static void CreateTBNMatrices(float3 normal, out float3x3 tbnMatrix, out float3x3 tbnMatrixInv)
        {
            float3 tangent = ComputeTangent(normal);
            // The float3x3 indexer sets columns, so tbnMatrix has tangent, bitangent and normal as
            // columns and maps local vectors to world space. Its transpose, which is the inverse
            // for this orthonormal frame, maps world vectors to local. The normal must be unit
            // length.
            tbnMatrixInv = new float3x3();
            tbnMatrixInv[0] = tangent;
            tbnMatrixInv[1] = math.cross(normal, tangent);
            tbnMatrixInv[2] = normal;
            tbnMatrix = tbnMatrixInv;
            tbnMatrixInv = math.transpose(tbnMatrix);
        }

        public static BSDFSample Diffuse_Cosine_SampleF(float2 prng, BxDFParams bxDFParams, float3 wo)
        {
            float3 wi = CosineDistribution.Sample(prng);
            float probabilityDensity = CosineDistribution.PDF(AbsCosTheta(wi));

            float3 diffuse = bxDFParams.diffuseColor / math.PI;
            // Lambert value diffuseColor/π times |cos θi|, divided by the density of the
            // cosine-distributed direction drawn above.
            float3 estimator =  diffuse * AbsCosTheta(wi) / probabilityDensity;
    
            return new BSDFSample() { estimator =  estimator, wi = wi, flags = PathTracingValidation.BxDFFlags.DiffuseReflection };
        }

        public static BSDFSample Diffuse_Uniform_SampleF(float2 prng, BxDFParams bxDFParams, float3 wo)
        {
            float3 wi = UniformDistribution.Sample(prng);
            // The density does not depend on the sampled direction, so unlike cosine sampling the
            // estimator varies with |cos θi|.
            float probabilityDensity = UniformDistribution.PDF();

            float3 diffuse = bxDFParams.diffuseColor / math.PI;
            float3 estimator =  diffuse * AbsCosTheta(wi) / probabilityDensity;

            return new BSDFSample() { estimator =  estimator, wi = wi, flags = PathTracingValidation.BxDFFlags.DiffuseReflection };
        }

        public static BSDFSample Conductor_Isotropic_SampleF(float2 prng, BxDFParams bxDFParams, float3 wo)
        {
            float3 wi = GGXIsotropicDistribution.Sample(wo, prng, bxDFParams.linearRoughness);
            float3 halfDirection = math.normalize(wo + wi);

            if(!SameHemisphere(wo, wi))
                return new BSDFSample() { estimator = 0, wi = wi, flags = BxDFFlags.Unset };

            float probabilityDensity;
            // Eval returns the reflectance and outputs the density of wi that matches
            // GGXIsotropicDistribution.Sample.
            float3 reflectance = GGXIsotropicDistribution.Eval(wo, wi, bxDFParams.f0, bxDFParams.linearRoughness, out probabilityDensity);
            float3 estimator =  reflectance * AbsCosTheta(wi) / probabilityDensity;

            return new BSDFSample() { estimator =  estimator, wi = wi, flags =  PathTracingValidation.BxDFFlags.SpecularReflection };
        }

        public static BSDFSample Conductor_Pbrt_SampleF(float2 prng, BxDFParams bxDFParams, float3 wo)
        {
            float ax = bxDFParams.linearRoughness;
            float ay = bxDFParams.linearRoughness;

            // Special Case of Perfect Mirror
            if (TrowbridgeReitzDistribution.EffectivelySmooth(ax, ay))
            {
                // Mirror reflection in the local frame negates x and y and keeps z. For example,
                // wo = (0.6,0,0.8) gives wi = (-0.6,0,0.8). For this delta lobe the cosine and
                // density cancel, leaving Fresnel alone as the estimator.
                float3 mirrorDirection = new float3(-wo.x, -wo.y, wo.z);

                float3 F = Fresnel.Schlick(bxDFParams.f0, AbsCosTheta(wo));
                float3 mirrorEstimator = F;

                return new BSDFSample() { estimator = mirrorEstimator, wi = mirrorDirection, flags = PathTracingValidation.BxDFFlags.SpecularReflection };
            }

            // This yields a microfacet normal, not wi. Reflecting -wo about it gives the outgoing
            // sample.
            float3 localHalf = TrowbridgeReitzDistribution.Sample(wo, ax, ay, prng);

            float3 wi = math.reflect(-wo, localHalf);

            if(!SameHemisphere(wo, wi))
                return new BSDFSample() { estimator = 0, wi = wi, flags = BxDFFlags.Unset };

            float3 fresnel = Fresnel.Schlick(bxDFParams.f0, wo, localHalf);

            // Microfacet reflection: D times Fresnel times G2, over 4|cos θi||cos θo|.
            float3 reflectance = TrowbridgeReitzDistribution.D(localHalf, ax, ay) * fresnel * TrowbridgeReitzDistribution.G2(wo, wi, ax, ay) / (4 * AbsCosTheta(wi)* AbsCosTheta(wo));
            // Converts the density of the half vector into a density of wi. For example, |wo·h| =
            // 0.5 gives a factor of 0.5.
            float reflectionJacobian = 1.0f / (4 * math.abs(math.dot(wo, localHalf)));
            float probabilityDensity = TrowbridgeReitzDistribution.PDF(wo, localHalf, ax, ay) * reflectionJacobian;
            float3 estimator = reflectance * AbsCosTheta(wi) / probabilityDensity;
            // Opposite-hemisphere samples have already returned, so this always yields
            // GlossyReflection.
            BxDFFlags flags = SameHemisphere(wo, wi) ? BxDFFlags.GlossyReflection : BxDFFlags.Unset;

            return new BSDFSample() { estimator = estimator, wi = wi, flags = flags };
        }

        public static BSDFSample Conductor_Heitz2018_SampleF(float2 prng, BxDFParams bxDFParams, float3 wo)
        {
            // Sample a micro facet normal
            float3 localHalf = GGXDistribution.Sample_VNDF_Ellipsoid(
                wo,
                bxDFParams.linearRoughness,
                bxDFParams.linearRoughness,
                prng);

            float3 wi = math.reflect(-wo, localHalf);

            if(!SameHemisphere(wo, wi))
                return new BSDFSample() { estimator = 0, wi = wi, flags = BxDFFlags.Unset };

            float3 fresnel = Fresnel.Schlick(bxDFParams.f0, wo, localHalf);

            float ax = bxDFParams.linearRoughness;
            float ay = bxDFParams.linearRoughness;
            float masking = GGXDistribution.G2(wo, wi, ax, ay);
            float shadowing = GGXDistribution.G1(wo, ax, ay);
            // With visible-normal sampling, D, the cosines and the reflection Jacobian cancel out
            // of the estimator, leaving Fresnel times G2/G1(wo).
            float3 estimator = fresnel * masking / shadowing;

            return new BSDFSample() { estimator =  estimator, wi = wi, flags =  PathTracingValidation.BxDFFlags.SpecularReflection };
        }

        public static BSDFSample Conductor_Dupuy2023_SampleF(float2 prng, BxDFParams bxDFParams, float3 wo)
        {
            // Sample a micro facet normal
            float3 localHalf = GGXDistribution.Sample_VNDF_SphericalCaps(
                wo,
                bxDFParams.linearRoughness,
                bxDFParams.linearRoughness,
                prng);

            float3 wi = math.reflect(-wo, localHalf);

            if(!SameHemisphere(wo, wi))
                return new BSDFSample() { estimator = 0, wi = wi, flags = BxDFFlags.Unset };

            float3 fresnel = Fresnel.Schlick(bxDFParams.f0, wo, localHalf);

            float ax = bxDFParams.linearRoughness;
            float ay = bxDFParams.linearRoughness;
            float distribution = GGXDistribution.D(localHalf, ax, ay);
            float masking = GGXDistribution.G2(wo, wi, ax, ay);
            float3 reflectance = distribution * fresnel * masking / (4 * AbsCosTheta(wi) * AbsCosTheta(wo));
            // Density of the sampled half vector for this wo, as given by GGXDistribution.PDF,
            // which the full estimator below divides by.
            float probabilityDensity = GGXDistribution.PDF(localHalf, wo, ax, ay);
            float3 estimator = reflectance * AbsCosTheta(wi) / probabilityDensity;

            return new BSDFSample() { estimator =  estimator, wi = wi, flags = PathTracingValidation.BxDFFlags.SpecularReflection };
        }

        public static BSDFSample Conductor_Eto2023_SampleF(float2 prng, BxDFParams bxDFParams, float3 wo)
        {
            // Sample a micro facet normal
            float3 localHalf = GGXDistribution.Sample_VNDF_Bounded(
                wo,
                bxDFParams.linearRoughness,
                bxDFParams.linearRoughness,
                prng);

            float3 wi = math.reflect(-wo, localHalf);

            if(!SameHemisphere(wo, wi))
                return new BSDFSample() { estimator = 0, wi = wi, flags = BxDFFlags.Unset };

            float3 fresnel = Fresnel.Schlick(bxDFParams.f0, wo, localHalf);

            float ax = bxDFParams.linearRoughness;
            float ay = bxDFParams.linearRoughness;
            float distribution = GGXDistribution.D(localHalf, ax, ay);
            float masking = GGXDistribution.G2(wo, wi, ax, ay);
            float3 reflectance = distribution * fresnel * masking / (4 * AbsCosTheta(wi) * AbsCosTheta(wo));
            // The density must come from the same bounded sampler used above; pairing it with
            // another sampler's density would bias the estimator.
            float probabilityDensity = GGXDistribution.PDF_VNDF_Bounded(localHalf, wo, ax, ay);
            float3 estimator = reflectance * AbsCosTheta(wi) / probabilityDensity;

            return new BSDFSample() { estimator =  estimator, wi = wi, flags = PathTracingValidation.BxDFFlags.SpecularReflection };
        }

        public struct BxDF
        {
            /// <summary>
            /// Unmanaged function pointer taking the random pair, the surface parameters and wo.
            /// CreateBxDF assigns it, and calling it needs an unsafe context.
            /// </summary>
            public unsafe delegate* <float2, BxDFParams, float3, BSDFSample> sample_f;
        }
    }
    
}
