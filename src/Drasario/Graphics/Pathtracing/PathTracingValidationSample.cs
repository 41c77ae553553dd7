/*
 * Editor-executed component that holds the settings for checking one BSDF sampling routine. Those
 * settings are the model choice, a metallic-workflow surface, a sample count and display options,
 * plus serialized fields for the valid sample count and the integrand. CreateBxDF turns the
 * surface into BxDFParams and picks the matching routine from PathTracingValidation as a function
 * pointer.
 */
using UnityEngine;
using Unity.Burst;
using Unity.Mathematics;
using Drasario.Common;

namespace Drasario.Graphics.Pathtracing
{
    [ExecuteInEditMode]
    [UseLegacyInspectorAttribute]
    public class PathTracingValidationSample : MonoBehaviour
    {
        /// <summary>
        /// Each member maps to the routine of the same name in the switch in CreateBxDF.
        /// </summary>
        public enum Distribution
        {
            Diffuse_Uniform = 0,
            Diffuse_Cosine,
            Conductor_Isotropic,
            Conductor_Pbrt,
            Conductor_Heitz2018,
            Conductor_Dupuy2023,
            Conductor_Eto2023,
        }

        public enum Sampler
        {
            Hammersley,
        }

        [System.Serializable]
        public struct Surface
        {
            public float3 reflectance;
            [Range(0.0f, 1.0f)]
            public float metallic;
            [Range(0.0f, 1.0f)]
            public float roughness;
        }

        void OnEnable()
        {
        }

        /// <summary>
        /// Metallic blends the surface from dielectric to conductor. Reflectance (1,0.5,0) with
        /// metallic 0.5 gives diffuse (0.5,0.25,0) and f0 = 0.02 + (0.5,0.25,0) = (0.52,0.27,0.02).
        /// Roughness 0.5 gives linearRoughness 0.25.
        /// </summary>
        static unsafe PathTracingValidation.BxDF CreateBxDF(Surface surface, Distribution distribution, out PathTracingValidation.BxDFParams bxDFParams)
        {
            PathTracingValidation.BxDF instance = new PathTracingValidation.BxDF();
 
            bxDFParams = new PathTracingValidation.BxDFParams()
            {
                diffuseColor = surface.reflectance * (1.0f - surface.metallic),
                f0 = 0.04f * (1.0f - surface.metallic) + surface.reflectance * surface.metallic,
                linearRoughness =  surface.roughness * surface.roughness,
                energyCompensation = 1.0f
            };

            // A value outside the listed members leaves sample_f as a null pointer.
            switch (distribution)
            {
                case Distribution.Diffuse_Uniform: instance.sample_f = &PathTracingValidation.Diffuse_Uniform_SampleF; break;
                case Distribution.Diffuse_Cosine: instance.sample_f = &PathTracingValidation.Diffuse_Cosine_SampleF; break;
                case Distribution.Conductor_Isotropic: instance.sample_f = &PathTracingValidation.Conductor_Isotropic_SampleF; break;
                case Distribution.Conductor_Pbrt: instance.sample_f = &PathTracingValidation.Conductor_Pbrt_SampleF; break;
                case Distribution.Conductor_Heitz2018: instance.sample_f = &PathTracingValidation.Conductor_Heitz2018_SampleF; break;
                case Distribution.Conductor_Dupuy2023: instance.sample_f = &PathTracingValidation.Conductor_Dupuy2023_SampleF; break;
                case Distribution.Conductor_Eto2023: instance.sample_f = &PathTracingValidation.Conductor_Eto2023_SampleF; break;
            }

            return instance;
        }

        [Header("Inputs")]
        [SerializeField] private Distribution _distribution;
        [SerializeField] private Surface _surface;
        [SerializeField] private bool _useSceneView = true;
        /// <summary>
        /// Number of directions to draw per validation.
        /// </summary>
        [SerializeField] private uint _sampleCount = 128;
        [SerializeField] bool _showInvalidSample = true;
        [Header("Outputs")]
        [SerializeField] private uint _validSample = 0;
        [SerializeField] private float3 _integrand = 0;
    }

}
