using System;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;

namespace Drasario.GCU3.Graphics.Water
{
    [CreateAssetMenu(fileName = "GCU3WaterMaterial", menuName = "Drasario/GCU3/Graphics/Water/WaterMaterial", order = 0)]
    public class GCU3WaterMaterial : ScriptableObject
    {
        [SerializeField]
        public float MaxWaveHeight;

        [SerializeField]
        public bool StopWaves;

        /// <summary>
        /// Apparent roughness of the underlying simulation.
        /// In some sense the wave geometry is not fully explicit (e.g. some short wave lengths removed), so the
        /// the lighting is roughened a bit to make up for this. This value would typically be small for the ocean
        /// and large for a pond in the desert (and then also other rendering parameters too).
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        public float RoughnessFactor = 0.5f;

        /// <summary>
        /// Standard deviation of the apparent slope due to unresolved geometry.
        /// </summary>
        [SerializeField]
        [Min(0.0001f)]
        public float RougnessDividor = 250f;

        /// <summary>
        /// Maximum roughness of the surface.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        public float RoughnessMax = 0.75f;

        /// <summary>
        /// Frequency threshold to switch from high frequency normal calculation to low frequency normal calculation.
        /// This parameter is useful to limit the number of texture read / ALU operations.
        /// This parameters can save a bit of perf if the user want to add more wave components at higher LODs.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 32f)]
        public float LowFrequencyNormalTreshold = 4f;

        /// <summary>
        /// Ratio of the absorption due to the wavelength of the wave.
        /// A value of 0.5 means the light extinction length is twice the wavelength.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        public float WavelengthAttenuationRatio = 0.25f;

        /// <summary>
        /// Defines the color of the light transmitted underwater.
        /// </summary>
        [SerializeField]
        public Color TransparencyColor = new Color(0.0f, 0.45f, 0.65f, 1.0f);

        /// <summary>
        /// Distance after which the absorption of the lights underwater follows an exponential regime.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 300.0f)]
        public float AbsorptionDistance = 25.0f;

        /// <summary>
        /// Maximum distance used to sample the refracted background.
        /// Smaller value means the transparent objects close to the surface will use less resolution.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 16.0f)]
        public float MaxRefractionDistance = 3.5f;

        /// <summary>
        /// Defines the color of the indirect underwater scattering.
        /// </summary>
        [SerializeField]
        public Color ScatteringColor =  new Color(0.0f, 0.27f, 0.23f, 1.0f);

        /// <summary>
        /// Fraction of refracted sky illumination that is scattered back to the viewer.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        public float AmbientScattering = 0.1f;

        /// <summary>
        /// Approximation of subsurface scattering.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        public float HeightScattering = 0.1f;

        /// <summary>
        /// Approximation of subsurface scattering.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        public float DisplacementScattering = 0.3f;

        /// <summary>
        /// Minimum thickness for fake transparent depth out of water.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        public float GroundPlaneDistance = 1f;

        /// <summary>
        /// Whether foam is rendered in the water system.
        /// </summary>
        [SerializeField]
        public bool EnableFoam = true;

        /// <summary>
        /// The higher the number the more foam is generated.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1f)]
        public float FoamTreshold = 0.5f;

        /// <summary>
        /// Maximum height displacement to generate foam.
        /// </summary>
        [SerializeField]
        public float HeightFoamDepth = 0.15f;

        /// <summary>
        /// Speed of the foam during the wave crest animation.
        /// </summary>
        [SerializeField]
        public float FoamTextureSpeed = 0.1f;

        /// <summary>Scale of the foam texture.</summary>
        [SerializeField]
        public float FoamTextureScale = 0.1f;

        /// <summary>Wave parameters array containing waves data.</summary>
        [SerializeField]
        public GertsnerWaveParams[] Waves = new GertsnerWaveParams[4];

        /// <summary>The water system wave seed</summary>
        [SerializeField]
        public int Seed = 4269666;

        /// <summary>
        /// Maximum percentage of wave attenuation.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        public float MaxAttenuation = 0.75f;

        ///<summary>
        /// Depth in meters on terrain to attenuate waves.
        ///</summary>
        [SerializeField]
        public float TerrainDepthAttenuation = 10f;

        /// <summary>
        /// Each element is a reference type, so new array slots are null until they are assigned or
        /// serialized.
        /// </summary>
        [SerializeField]
        public WaveGeneratorParams[] WaveGenerators = new WaveGeneratorParams[1];
    }
}
