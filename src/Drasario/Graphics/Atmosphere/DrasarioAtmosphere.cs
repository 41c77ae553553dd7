/*
 * Scene atmosphere component: while enabled it registers itself with GraphicsSettingsContainer
 * under the "Atmosphere" type, and only the registered instance drives lights. Each LateUpdate it
 * can derive the sun, moon and stars rotations from a date, time and location, then copies each
 * celestial body's rotation and light settings onto its DrasarioLight. Other code fills
 * LightReadback and sets LightReadbackCount. From those readback colours it picks the brightest
 * light, crossfades from the active light to it over _lightFadeTime, and enables only the active
 * body's light. The static EnableAtmosphere can take the registered instance out of the container
 * and later put it back. CloudsSettings holds the serialized cloud parameters and their defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Graphics.Atmosphere
{
    /// <summary>
    /// Serialized cloud parameters. Only the five texture references have setters, so every numeric
    /// value comes from the inspector or from Defaults.
    /// </summary>
    [Serializable]
    public struct CloudsSettings
    {
        [SerializeField] private bool
            _enabled;

        [SerializeField] private float
            _height;

        [SerializeField] private float
            _size;

        [SerializeField] private Texture2D
            _cloudsLUT;

        [SerializeField] private Texture2D
            _weatherMap;

        [SerializeField] private float
            _weatherMapSize;

        [SerializeField] private Vector2
            _weatherMapOffset;

        [SerializeField] private Vector2
            _wind;

        [SerializeField] private float
            _altitudeDistortion;

        [SerializeField] private Texture3D
            _densityTexture;

        [SerializeField] private float
            _densitySize;

        [SerializeField] private Texture3D
            _detailsTexture;

        [SerializeField] private float
            _detailsSize;

        [SerializeField] private Texture2D
            _displacementTexture;

        [SerializeField] private float
            _displacementSize;

        /// <summary>
        /// Range limits only the inspector slider; the values in Defaults fall inside each range.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)] private float
            _densityFrequency;

        [SerializeField, Range(0.0f, 1.0f)] private float
            _densityCoverage;

        [SerializeField, Range(0.0f, 1.0f)] private float
            _densityMultiplier;

        [SerializeField, Range(0.0f, 1.0f)] private float
            _detailsMultiplier;

        [SerializeField, Range(0.0f, 1.0f)] private float
            _displacementStrength;

        [SerializeField, Range(0.0f, 1.0f)] private float
            _powderEffectIntensity;

        public bool Enabled
        {
            get { return _enabled; }
        }

        public float Height
        {
            get { return _height; }
        }

        public float Size
        {
            get { return _size; }
        }

        public Texture2D CloudsLUT
        {
            get { return _cloudsLUT; }
            set { _cloudsLUT = value; }
        }

        public Texture2D WeatherMap
        {
            get { return _weatherMap; }
            set { _weatherMap = value; }
        }

        public float WeatherMapSize
        {
            get { return _weatherMapSize; }
        }

        public Vector2 WeatherMapOffset
        {
            get { return _weatherMapOffset; }
        }

        public Vector2 Wind
        {
            get { return _wind; }
        }

        public float AltitudeDistortion
        {
            get { return _altitudeDistortion; }
        }

        public Texture3D DensityTexture
        {
            get { return _densityTexture; }
            set { _densityTexture = value; }
        }

        public float DensitySize
        {
            get { return _densitySize; }
        }

        public Texture3D DetailsTexture
        {
            get { return _detailsTexture; }
            set { _detailsTexture = value; }
        }

        public float DetailsSize
        {
            get { return _detailsSize; }
        }

        public Texture2D DisplacementTexture
        {
            get { return _displacementTexture; }
            set { _displacementTexture = value; }
        }

        public float DisplacementSize
        {
            get { return _displacementSize; }
        }

        public float DensityFrequency
        {
            get { return _densityFrequency; }
        }

        public float DensityCoverage
        {
            get { return _densityCoverage; }
        }

        public float DensityMultiplier
        {
            get { return _densityMultiplier; }
        }

        public float DetailsMultiplier
        {
            get { return _detailsMultiplier; }
        }

        public float DisplacementStrength
        {
            get { return _displacementStrength; }
        }

        public float PowderEffectIntensity
        {
            get { return _powderEffectIntensity; }
        }

        /// <summary>
        /// Initial value of DrasarioAtmosphere._cloudsSettings. Clouds start disabled with every
        /// texture null, so textures must come from the inspector or the setters. Being a struct,
        /// each use of Defaults takes a copy.
        /// </summary>
        public static CloudsSettings Defaults = new CloudsSettings()
        {
            _enabled = false,
            _height = 1.5f,
            _size = 8.0f,
            _cloudsLUT = null,
            _weatherMap = null,
            _weatherMapSize = 80.0f,
            _weatherMapOffset = Vector2.zero,
            _wind = Vector2.zero,
            _altitudeDistortion = 0.0f,
            _densityTexture = null,
            _densitySize = 40.0f,
            _detailsTexture = null,
            _detailsSize = 2.0f,
            _displacementTexture = null,
            _displacementSize = 8.0f,
            _densityFrequency = 0.25f,
            _densityCoverage = 0.9f,
            _densityMultiplier = 0.9f,
            _detailsMultiplier = 0.25f,
            _displacementStrength = 0.2f,
            _powderEffectIntensity = 0.1f,
        };
    }

    /// <summary>
    /// ExecuteAlways runs OnEnable, OnDisable and LateUpdate in edit mode as well, so time advance
    /// and light fading also happen in the editor.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class DrasarioAtmosphere : MonoBehaviour, IGraphicsSettings
    {
        /// <summary>
        /// Key used to register this component in GraphicsSettingsContainer and to look up the
        /// current registered instance.
        /// </summary>
        public static IGraphicsSettings.Type GraphicsSettingsType = IGraphicsSettings.CreateType("Atmosphere");

        public enum AtmosphereType : int
        {
            RealisticEarth,
            Custom
        }

        public enum CelestialBodyType : int
        {
            Star,
            Planet
        }

        /// <summary>
        /// Per-body settings. rotation is in Euler degrees and becomes the light's local rotation.
        /// The last four fields are copied onto the light's Data whenever they differ. When time
        /// management is on, index 0 is driven as the sun and index 1 as the moon.
        /// </summary>
        [Serializable]
        public struct CelestialBody
        {
            public string name;
            public CelestialBodyType type;
            public Vector3 rotation;
            public float radius;
            public float distance;
            public float intensity;

            /// <summary>
            /// Min is enforced by the inspector only; code assigning CelestialBodies is not
            /// clamped.
            /// </summary>
            [Min(1.0f)]
            public float diskScale;

            public bool isBillboard;
            public Vector3 diskRotation;
            public bool alwaysFacing;
            public Color albedo;
            public Texture2D albedoTex;
            public Texture2D normalMap;

            public DrasarioLight light;
            public ShadowType shadowType;
            public int cullingMask;
            public int renderingLayerMask;
            public LightmapBakeType lightmapBakeType;
        }

        /// <summary>
        /// Date, time and location used when time management is on. The date is stored as a long so
        /// that it serializes, and it is read as UTC.
        /// </summary>
        [Serializable]
        public struct TimeSettings
        {
            public double latitude;
            public double longitude;
            [Range(-12, 12)] public int timezoneOffset;

            public bool useRealtime;
            /// <summary>
            /// Written with DateTime.ToBinary and read back with FromBinary in
            /// UpdateTimeManagement. The LocalDateTime setter converts to UTC before storing.
            /// </summary>
            public long dateTimeBinary;

            public bool autoIncrement;
            /// <summary>
            /// Simulated seconds per real second while autoIncrement is on. For example, 1800 makes
            /// each real second advance the date by half an hour.
            /// </summary>
            public float speed;

            public bool lockMoonToSunOpposite;

            /// <summary>
            /// A property, not a field, so each read builds a new value and captures the current
            /// UTC date at that moment. timezoneOffset is left at 0.
            /// </summary>
            public static TimeSettings Defaults
            {
                get
                {
                    return new TimeSettings()
                    {
                        latitude = 45.7372047,
                        longitude = 4.8398755,

                        useRealtime = false,
                        dateTimeBinary = DateTime.UtcNow.ToBinary(),

                        autoIncrement = false,
                        speed = 1800.0f,
                        lockMoonToSunOpposite = false
                    };
                }
            }
        }

        /// <summary>
        /// The serialized colour and scale pairs below start as the unit direction and the length
        /// of these vectors, so colour times scale gives back the vector.
        /// </summary>
        private static readonly Vector3
            _AirScattering = new Vector3(5.802e-3f, 13.558e-3f, 33.100e-3f);

        /// <summary>
        /// Worked example: all three channels are 3.996e-3, so the magnitude is 3.996e-3 × √3 ≈
        /// 6.921e-3 and each normalized channel is ≈ 0.577.
        /// </summary>
        private static readonly Vector3
            _AerosolScattering = new Vector3(3.996e-3f, 3.996e-3f, 3.996e-3f);

        private static readonly Vector3
            _AerosolExtinction = new Vector3(4.440e-3f, 4.440e-3f, 4.440e-3f);

        private static readonly Vector3
            _OzoneAbsorption = new Vector3(0.650e-3f, 1.881e-3f, 0.085e-3f);

        /// <summary>
        /// Lower bound on a light's intensity in UpdateBodies. It keeps the colour division finite:
        /// a readback of (0,0,0) gives intensity 0.01 and colour (0,0,0).
        /// </summary>
        private static readonly float
            _MinimumUnityIntensity = 0.01f;

        [SerializeField] private AtmosphereType
            _type;

        [SerializeField] private bool
            _useTimeManagement = true;

        [SerializeField] private TimeSettings
            _timeSettings = TimeSettings.Defaults;

        /// <summary>
        /// Not serialized. It starts at the current UTC time and changes only in
        /// UpdateTimeManagement, while time management is on.
        /// </summary>
        private DateTime
            _dateTime = DateTime.UtcNow;

        [SerializeField] private CelestialBody[]
            _celestialBodies;

        /// <summary>
        /// Seconds to fade fully out or in. A value of zero or less switches lights instantly.
        /// </summary>
        [SerializeField] private float
            _lightFadeTime = 1.0f;

        /// <summary>
        /// Multiplier from 0 to 1 applied to every readback colour. It falls while the active light
        /// differs from the target and rises once they match.
        /// </summary>
        private float
            _lightFade = 1.0f;

        /// <summary>
        /// Instance ID of the light that is currently enabled, or -1 for none.
        /// </summary>
        private int
            _activeUid = -1;

        /// <summary>
        /// Instance ID of the brightest light found in the readback, or -1. The fade moves
        /// _activeUid toward it.
        /// </summary>
        private int
            _targetActiveUid = -1;

        /// <summary>
        /// Rebuilt on every UpdateBodies call from the bodies that have a light. Its comparer keys
        /// on uid alone, so a readback uid can be mapped back to its DrasarioLight.
        /// </summary>
        private HashSet<LightLink>
            _lightLinks;

        [SerializeField] private Cubemap
            _starsCubemap;

        [SerializeField] private Vector3
            _starsRotation = Vector3.zero;

        [SerializeField] private float
            _starsIntensity = 4.0f;

        [SerializeField] private float
            _earthRadius = 6360.0f;

        [SerializeField] private float
            _atmosphereHeight = 100.0f;

        [SerializeField] private Color
            _groundAlbedo = new Color(0.0f, 0.0f, 0.0f);

        [SerializeField] private float
            _airExponentialHeight = 8.0f;

        [SerializeField] private Color
            _airScatteringColor = new Color(_AirScattering.normalized.x, _AirScattering.normalized.y,
                _AirScattering.normalized.z);

        [SerializeField] private float
            _airScatteringScale = _AirScattering.magnitude;

        [SerializeField] private float
            _aerosolExponentialHeight = 1.2f;

        [SerializeField] private float
            _aerosolAnisotropy = 0.8f;

        [SerializeField] private Color
            _aerosolScatteringColor = new Color(_AerosolScattering.normalized.x, _AerosolScattering.normalized.y,
                _AerosolScattering.normalized.z);

        [SerializeField] private float
            _aerosolScatteringScale = _AerosolScattering.magnitude;

        [SerializeField] private Color
            _aerosolExtinctionColor = new Color(_AerosolExtinction.normalized.x, _AerosolExtinction.normalized.y,
                _AerosolExtinction.normalized.z);

        [SerializeField] private float
            _aerosolExtinctionScale = _AerosolExtinction.magnitude;

        [SerializeField] private Color
            _ozoneAbsorptionColor = new Color(_OzoneAbsorption.normalized.x, _OzoneAbsorption.normalized.y,
                _OzoneAbsorption.normalized.z);

        [SerializeField] private float
            _ozoneAbsorptionScale = _OzoneAbsorption.magnitude;

        [SerializeField] private float
            _ozoneAbsorptionTentAltitude = 25.0f;

        [SerializeField] private float
            _ozoneAbsorptionTentWidth = 15.0f;

        [SerializeField, Range(1.0f, 100.0f)] private float
            _fogDensity = 1.0f;

        [SerializeField, Range(0.0f, 1.0f)] private float
            _fogLightMultiplier = 1.0f;

        [SerializeField, Min(0.0f)] private float
            _bakedCameraHeight = 100.0f;

        [SerializeField] private bool
            _fogEnabled = true;

        [SerializeField, Range(1.0f, 10.0f)] private float
            _fogStrength = 1.0f;

        [SerializeField] private CloudsSettings
            _cloudsSettings = CloudsSettings.Defaults;

        /// <summary>
        /// Sized to SkyPrepareModule.DrasarioSkyMaximumLightCount in OnEnable. Only the first
        /// _lightReadbackCount entries are read.
        /// </summary>
        private SkyPrepareModule.LightReadback[] _lightReadback;
        private uint _lightReadbackCount;

        private int _activeCelestialBodyId = -1;

        /// <summary>
        /// Shared by all instances. It remembers which instance EnableAtmosphere(false) removed, so
        /// that EnableAtmosphere(true) can register it again.
        /// </summary>
        private static DrasarioAtmosphere
            _disabledAtmosphere = null;

        /// <summary>
        /// When false, LateUpdate does not register an instance even if the container is empty.
        /// </summary>
        private static bool
            _enableAtmosphere = true;

        public AtmosphereType Type
        {
            get { return _type; }
        }

        public bool UseTimeManagement
        {
            get { return _useTimeManagement; }
        }

        public DateTime UtcDateTime
        {
            get { return _dateTime; }
        }

        /// <summary>
        /// Write-only, and it stores UTC: with timezoneOffset 2, a local 14:00 is saved as 12:00.
        /// It takes effect only when time management uses the stored date rather than real time.
        /// </summary>
        public DateTime LocalDateTime
        {
            set { _timeSettings.dateTimeBinary = LocalToUtcTime(value).ToBinary(); }
        }

        public DateTime UtcToLocalTime(DateTime dateTime)
        {
            return dateTime.AddHours(_timeSettings.timezoneOffset);
        }

        public DateTime LocalToUtcTime(DateTime dateTime)
        {
            return dateTime.AddHours(-_timeSettings.timezoneOffset);
        }

        /// <summary>
        /// The setter replaces the array. LateUpdate reads it every frame and overwrites the
        /// rotations of entries 0 and 1 when time management is on.
        /// </summary>
        public CelestialBody[] CelestialBodies
        {
            get { return _celestialBodies; }
            set { _celestialBodies = value; }
        }

        /// <summary>
        /// Index in CelestialBodies of the body whose light was enabled during the last
        /// UpdateBodies, or -1.
        /// </summary>
        public int ActiveCelestialBodyId
        {
            get { return _activeCelestialBodyId; }
        }

        public float LightFade
        {
            get { return _lightFade; }
        }

        public Cubemap StarsCubemap
        {
            get { return _starsCubemap; }
            set { _starsCubemap = value; }
        }

        public Vector3 StarsRotation
        {
            get { return _starsRotation; }
            set { _starsRotation = value; }
        }

        public float StarsIntensity
        {
            get { return _starsIntensity; }
            set { _starsIntensity = value; }
        }

        public float EarthRadius
        {
            get { return _earthRadius; }
        }

        public float AtmosphereHeight
        {
            get { return _atmosphereHeight; }
        }

        public Color GroundAlbedo
        {
            get { return _groundAlbedo; }
        }

        public float AirExponentialHeight
        {
            get { return _airExponentialHeight; }
        }

        public Color AirScatteringColor
        {
            get { return _airScatteringColor; }
        }

        public float AirScatteringScale
        {
            get { return _airScatteringScale; }
        }

        public float AerosolExponentialHeight
        {
            get { return _aerosolExponentialHeight; }
        }

        public float AerosolAnisotropy
        {
            get { return _aerosolAnisotropy; }
        }

        public Color AerosolScatteringColor
        {
            get { return _aerosolScatteringColor; }
        }

        public float AerosolScatteringScale
        {
            get { return _aerosolScatteringScale; }
        }

        public Color AerosolExtinctionColor
        {
            get { return _aerosolExtinctionColor; }
        }

        public float AerosolExtinctionScale
        {
            get { return _aerosolExtinctionScale; }
        }

        public Color OzoneAbsorptionColor
        {
            get { return _ozoneAbsorptionColor; }
        }

        public float OzoneAbsorptionScale
        {
            get { return _ozoneAbsorptionScale; }
        }

        public float OzoneAbsorptionTentAltitude
        {
            get { return _ozoneAbsorptionTentAltitude; }
        }

        public float OzoneAbsorptionTentWidth
        {
            get { return _ozoneAbsorptionTentWidth; }
        }

        public float FogDensity
        {
            get { return _fogDensity; }
        }

        public float FogLightMultiplier
        {
            get { return _fogLightMultiplier; }
        }

        public float BakedCameraHeight
        {
            get { return _bakedCameraHeight; }
        }

        public bool FogEnabled
        {
            get { return _fogEnabled; }
        }

        public float FogStrength
        {
            get { return _fogStrength; }
        }

        public SkyPrepareModule.LightReadback[] LightReadback
        {
            get { return _lightReadback; }
        }

        /// <summary>
        /// Write-only. It is set after LightReadback is filled, and Register and Unregister reset
        /// it to 0.
        /// </summary>
        public uint LightReadbackCount
        {
            set { _lightReadbackCount = value; }
        }

        /// <summary>
        /// CloudsSettings is a struct, so the getter returns a copy. Changing a texture on that
        /// copy has no effect until it is assigned back through this setter.
        /// </summary>
        public CloudsSettings CloudsSettings
        {
            get { return _cloudsSettings; }
            set { _cloudsSettings = value; }
        }

        /// <summary>
        /// Disabling removes whichever instance is registered and remembers it. Enabling registers
        /// the remembered one again, but only if the container is empty. In both cases the flag is
        /// stored last, and LateUpdate also registers an instance whenever the container is empty
        /// and the flag is true.
        /// </summary>
        public static void EnableAtmosphere(bool enable)
        {
            if (enable == false)
            {
                _disabledAtmosphere = GraphicsSettingsContainer.Get<DrasarioAtmosphere>(GraphicsSettingsType);

                if (_disabledAtmosphere != null)
                {
                    _disabledAtmosphere.Unregister();
                }
            }
            else if (_disabledAtmosphere != null)
            {
                if (GraphicsSettingsContainer.Get<DrasarioAtmosphere>(GraphicsSettingsType) == null)
                {
                    _disabledAtmosphere.Register();
                }
            }

            _enableAtmosphere = enable;
        }

        /// <summary>
        /// Resets the readback count so that readback entries from before registration are not
        /// applied. It then notifies ReflectionProbesManager of a sky change, clears its atlas and
        /// resets SkyPrepareModule's readback.
        /// </summary>
        private void Register()
        {
            _lightReadbackCount = 0;

            GraphicsSettingsContainer.Register<DrasarioAtmosphere>(GraphicsSettingsType, this);
            ReflectionProbesManager.NotifySkyModified();
            ReflectionProbesManager.ClearAtlas();
            SkyPrepareModule.ResetReadback();
        }

        /// <summary>
        /// Removes this instance only if it is the registered one. A disabled instance that is not
        /// registered therefore never takes out another, and only resets its own count.
        /// </summary>
        private void Unregister()
        {
            _lightReadbackCount = 0;

            if (GraphicsSettingsContainer.Get<DrasarioAtmosphere>(GraphicsSettingsType) == this)
            {
                GraphicsSettingsContainer.Unregister<DrasarioAtmosphere>(GraphicsSettingsType, this);
                ReflectionProbesManager.NotifySkyModified();
                ReflectionProbesManager.ClearAtlas();
                SkyPrepareModule.ResetReadback();
            }
        }

        /// <summary>
        /// The set and the readback array are allocated before Register, because once registered,
        /// LateUpdate and UpdateBodies use both of them.
        /// </summary>
        private void OnEnable()
        {
            _lightLinks = new HashSet<LightLink>((int)SkyPrepareModule.DrasarioSkyMaximumLightCount,
                new LightLinkComparer());

            _lightReadback = new SkyPrepareModule.LightReadback[SkyPrepareModule.DrasarioSkyMaximumLightCount];

            Register();
        }

        /// <summary>
        /// Unregisters before dropping the buffers, so a registered instance never has a null
        /// readback array.
        /// </summary>
        private void OnDisable()
        {
            Unregister();

            _lightLinks = null;
            _lightReadback = null;
        }

        private void LateUpdate()
        {
            // With no bodies there is nothing to drive; UpdateTimeManagement below indexes 0, and
            // 1 only when a second body exists.
            if (_celestialBodies == null || _celestialBodies.Length == 0)
            {
                return;
            }

            DrasarioAtmosphere atmosphere = GraphicsSettingsContainer.Get<DrasarioAtmosphere>(GraphicsSettingsType);

            // If the container is empty and the atmosphere is allowed, this instance registers and
            // goes on to update in the same frame. If the container is empty but the atmosphere is
            // disabled, atmosphere != this is true, so the next branch runs.
            if (atmosphere == null && _enableAtmosphere)
            {
                Register();
            }
            else if (atmosphere != this)
            {
                // Any instance that is not registered switches off its own body lights, so only
                // the registered instance's lights stay lit.
                for (int i = 0, count = _celestialBodies.Length; i < count; i++)
                {
                    if (_celestialBodies[i].light != null && _celestialBodies[i].light.enabled)
                    {
                        _celestialBodies[i].light.enabled = false;
                    }
                }

                return;
            }

            UpdateTimeManagement();

            UpdateBodies();
        }

        private void UpdateTimeManagement()
        {
            if (_useTimeManagement)
            {
                if (_timeSettings.useRealtime)
                {
                    _dateTime = DateTime.UtcNow;
                }
                else
                {
                    // The stored date is the source each frame, so editing dateTimeBinary in the
                    // inspector takes effect at once.
                    _dateTime = DateTime.FromBinary(_timeSettings.dateTimeBinary);

                    if (_timeSettings.autoIncrement)
                    {
                        // For example, speed 1800 with a deltaTime of 0.02 s advances the date by
                        // 36 s. Writing it back lets the next frame continue from there.
                        _dateTime = _dateTime.AddSeconds(_timeSettings.speed * Time.deltaTime);
                        _timeSettings.dateTimeBinary = _dateTime.ToBinary();
                    }
                }

                // The sun and moon rotations come out as Euler angles and the stars rotation as a
                // quaternion. Latitude and longitude are narrowed from double to float.
                SkyHelpers.ComputeRotations(out Vector3 sunRotation, out Vector3 moonRotation, out Quaternion starsRotation,
                    _dateTime, (float)_timeSettings.latitude, (float)_timeSettings.longitude);

                if (_timeSettings.lockMoonToSunOpposite)
                {
                    // The moon's yaw is set to the sun's plus 180 and its pitch is negated. For
                    // example, a sun at (30, 90, 0) gives a moon at (-30, 270, 0).
                    moonRotation = sunRotation + new Vector3(0.0f, 180.0f, 0.0f);
                    moonRotation.x = -moonRotation.x;
                }

                _celestialBodies[0].rotation = sunRotation;
                if (_celestialBodies.Length > 1)
                {
                    _celestialBodies[1].rotation = moonRotation;
                }
                // Overwritten every frame, so the StarsRotation setter has no lasting effect while
                // time management is on.
                _starsRotation = starsRotation.eulerAngles;
            }
        }

        /// <summary>
        /// Runs in four passes: sync each body's light and collect the links; choose the brightest
        /// readback light as the target; advance the fade; then write colours to the linked lights
        /// and enable only the active one.
        /// </summary>
        private void UpdateBodies()
        {
            bool find = false;
            bool findActive = false;

            int bodyCount = _celestialBodies.Length;
            _lightLinks.Clear();

            for (int i = 0; i < bodyCount; i++)
            {
                ref CelestialBody body = ref _celestialBodies[i];

                if (body.light == null)
                {
                    continue;
                }

                body.light.transform.localRotation = Quaternion.Euler(body.rotation);

                // Data is written, and ApplyModifications called, only when a setting differs, so
                // a light whose settings match is not reapplied every frame.
                if (body.light.Data.shadowType != body.shadowType ||
                    body.light.Data.cullingMask != body.cullingMask ||
                    body.light.Data.renderingLayerMask != body.renderingLayerMask ||
                    body.light.Data.lightmapBakeType != body.lightmapBakeType)
                {
                    body.light.Data.shadowType = body.shadowType;
                    body.light.Data.cullingMask = body.cullingMask;
                    body.light.Data.renderingLayerMask = body.renderingLayerMask;
                    body.light.Data.lightmapBakeType = body.lightmapBakeType;

                    body.light.ApplyModifications();
                }

                LightLink link;
                link.uid = body.light.GetInstanceID();
                link.light = body.light;

                // Two bodies sharing one light have the same uid, so the second Add is ignored.
                _lightLinks.Add(link);

                // find and findActive record whether the active and target lights still belong to
                // a body.
                if (_activeUid != -1 && body.light.GetInstanceID() == _activeUid)
                {
                    find = true;
                }

                if (_targetActiveUid != -1 && body.light.GetInstanceID() == _targetActiveUid)
                {
                    findActive = true;
                }
            }

            // If the target light is gone, the target is cleared and the fade is reset to full.
            if (!findActive)
            {
                _targetActiveUid = -1;
                _lightFade = 1.0f;
            }

            // If the active light is gone, the code jumps straight to the target, which may be -1,
            // at full strength without fading.
            if (!find)
            {
                _activeUid = _targetActiveUid;
                _lightFade = 1.0f;
            }

            // The target becomes the readback light with the largest channel; a readback of
            // (2,5,1) scores 5. Comparing with a strict > keeps the first of equal scores and
            // never picks a light whose score is 0. If no entry matches, the previous target
            // stays.
            float maxIntensity = 0.0f;

            for (uint i = 0; i < _lightReadbackCount; i++)
            {
                LightLink link;
                link.uid = _lightReadback[i].uid;
                link.light = null;

                if (_lightLinks.TryGetValue(link, out link))
                {
                    Vector3 intensity = new Vector3(_lightReadback[i].r, _lightReadback[i].g, _lightReadback[i].b);
                    float _intensity = Mathf.Max(intensity.x, Mathf.Max(intensity.y, intensity.z));

                    if (_intensity > maxIntensity)
                    {
                        maxIntensity = _intensity;
                        _targetActiveUid = link.uid;
                    }
                }
            }

            // For example, with a fade time of 1 s and a deltaTime of 0.1 s, the fade moves 0.1
            // per frame. A switch fades out to 0, makes the target active at 0, and then fades
            // back in, taking about twice the fade time.
            if (_lightFadeTime <= 0.0f)
            {
                _activeUid = _targetActiveUid;
                _lightFade = 1.0f;
            }
            else
            {
                if (_targetActiveUid == _activeUid)
                {
                    _lightFade = Mathf.Clamp01(_lightFade + (Time.deltaTime / _lightFadeTime));
                }
                else
                {
                    _lightFade = Mathf.Clamp01(_lightFade - (Time.deltaTime / _lightFadeTime));

                    if (_activeUid == -1 || _lightFade <= 0.0f)
                    {
                        _activeUid = _targetActiveUid;
                        _lightFade = 0.0f;
                    }
                }
            }

            // The fade scales every linked readback light, not only the active one.
            for (uint i = 0; i < _lightReadbackCount; i++)
            {
                LightLink link;
                link.uid = _lightReadback[i].uid;
                link.light = null;

                if (_lightLinks.TryGetValue(link, out link))
                {
                    Vector3 intensity = new Vector3(_lightReadback[i].r, _lightReadback[i].g, _lightReadback[i].b);
                    intensity *= _lightFade;

                    // The colour is split into a scalar and a colour whose largest channel is at
                    // most 1. For example, (0.5, 2, 1) at fade 1 gives lightValue 2 and colour
                    // (0.25, 1, 0.5) before LinearToGamma. Dividing by at least 0.01 keeps the
                    // colour finite.
                    float _intensity = Mathf.Max(Mathf.Max(intensity.x, Mathf.Max(intensity.y, intensity.z)),
                        _MinimumUnityIntensity);
                    intensity /= _intensity;
                    intensity = GraphicsHelper.LinearToGamma(intensity);

                    link.light.Data.color = new Color(intensity.x, intensity.y, intensity.z);
                    link.light.Data.lightValue = _intensity;
                    link.light.ApplyModifications();
                }
            }

            // The final pass enables the light whose ID is active and disables every other body
            // light. CheckTransform is called when a light is switched on, and on each inactive
            // light every frame.
            _activeCelestialBodyId = -1;

            for (int i = 0; i < bodyCount; i++)
            {
                DrasarioLight light = _celestialBodies[i].light;

                if (light != null)
                {
                    if (_activeUid != -1 && light.GetInstanceID() == _activeUid)
                    {
                        if (light.enabled == false)
                        {
                            light.enabled = true;
                            light.CheckTransform();
                        }

                        _activeCelestialBodyId = i;
                    }
                    else
                    {
                        if (light.enabled)
                        {
                            light.enabled = false;
                        }

                        light.CheckTransform();
                    }
                }
            }
        }

        /// <summary>
        /// Equality and hash use only uid. A probe link with a null light therefore finds the
        /// stored link, and TryGetValue returns the stored element together with its light.
        /// </summary>
        private class LightLinkComparer : IEqualityComparer<LightLink>
        {
            public bool Equals(LightLink x, LightLink y)
            {
                return x.uid == y.uid;
            }

            public int GetHashCode(LightLink obj)
            {
                return obj.uid;
            }
        }

        /// <summary>
        /// Maps a light's instance ID, as reported in the readback, to the light.
        /// </summary>
        private struct LightLink
        {
            public int uid;
            public DrasarioLight light;
        }
    }
}
