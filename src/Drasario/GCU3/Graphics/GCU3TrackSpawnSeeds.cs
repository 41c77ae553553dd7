/*
 * Registers a track's light seeds and its weather-specific reflection probe seeds with the
 * graphics object managers when a game mode starts, and unregisters them when the component is
 * disabled or before the next load. Awake subscribes OnGameModeStarted to the game mode manager,
 * and OnDestroy removes it. That handler unloads, finds the race weather and calls Load. Load
 * registers every light seed, then initializes the big file for that weather's climate, attaches
 * async texture-read info to probes that carry a known custom texture hash, and registers each
 * probe. The handles that come back are kept in two arrays, and the current big file is kept too,
 * so that Unload can release all of them.
 */
using UnityEngine;
using BaseTypeTag = Drasario.Graphics.GraphicsLogTag;

using Drasario.Common;
using Drasario.Graphics;
using Drasario.GCU3.Game;

using Drasario.GCU3.Catalogs;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Drasario.Core.Game;

namespace Drasario.GCU3.Graphics
{
    public class GCU3TrackSpawnSeeds : MonoBehaviour
    {
        /// <summary>
        /// The non-generic subclass marked [Serializable] is the form Unity's serializer can store.
        /// It maps each weather type to its probe seeds and big file.
        /// </summary>
        [System.Serializable]
        public class ClimateDictionary : SerializableDictionary<WeatherType, ClimateData> { }

        /// <summary>
        /// The probe seeds used under one weather, and the big file that their custom cube textures
        /// are read from.
        /// </summary>
        [System.Serializable]
        public struct ClimateData
        {
            public ReflectionProbeSeed[] reflectionProbesSpawnSeeds;
            public TextureCubeBigFile reflectionProbesBigFile;
        }

        [System.Serializable]
        public struct ReflectionProbeSeed
        {
            /// <summary>
            /// Registered as given, after Load has filled in its customTextureAsyncInfo when the
            /// hash below is found.
            /// </summary>
            public ReflectionProbeData data;
            /// <summary>
            /// An invalid hash means the probe gets no custom texture and is registered without
            /// async info.
            /// </summary>
            public Hash128 customTextureHash;
        }

        [SerializeField] private ClimateDictionary _climates;
        [SerializeField] private LightData[] _lightSpawnSeeds;

        /// <summary>
        /// One handle per probe seed, in seed order. It stays null while nothing is registered.
        /// </summary>
        private int[] _reflectionProbeHandles = null;
        private int[] _lightHandles = null;
        /// <summary>
        /// The big file that Unload finalizes. It stays null when no probes were loaded.
        /// </summary>
        private TextureCubeBigFile _currentBigFile;

        //--------------------------------------------------------------------
        void Awake()
        {
            // If no manager exists at Awake, nothing is subscribed and loading never starts on its
            // own.
            if (GameModeManager.HasInstance)
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
        }

        void OnDestroy()
        {
            if (GameModeManager.HasInstance)
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
        }

        //--------------------------------------------------------------------
        void OnDisable()
        {
            Unload();
        }

        //--------------------------------------------------------------------
        void OnGameModeStarted(IGameMode gameMode)
        {
            // Releases the previous probes, lights and big file, so that Load starts from an empty
            // state.
            Unload();

            bool bSuccess = false;
            // Only race modes with race data whose race is an IGCU3Race can load. Any other mode
            // falls through to the error below.
            if (gameMode is IGCU3RaceMode raceMode && raceMode.RaceModeData != null)
            {
                var gcu3race = raceMode.RaceModeData.Race as IGCU3Race;
                if (gcu3race != null)
                    bSuccess = Load(gcu3race.Weather);
            }

            // Reached for a mode that is not a race, for a missing weather entry, or for a null
            // big file.
            if (!bSuccess)
                IDrasarioLogger.LogError<GraphicsLogTag>("Track need to be baked");
        }

        //--------------------------------------------------------------------
        public void LoadLights()
        {
            // Called first, so repeated calls never leave earlier light handles registered.
            UnloadLights();

            if (_lightSpawnSeeds != null)
            {
                int lightCount = _lightSpawnSeeds.Length;
                _lightHandles = new int[lightCount];
                for (int lp = 0; lp < lightCount; lp++)
                {
                    // The handle is stored at the seed's index, so UnloadLights can unregister
                    // each light.
                    _lightHandles[lp] = GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Register(_lightSpawnSeeds[lp]);
                }
            }
        }

        //--------------------------------------------------------------------
        public void UnloadLights()
        {
            if (_lightHandles != null)
            {
                int lightCount = _lightHandles.Length;
                for (int lp = 0; lp < lightCount; lp++)
                {
                    GraphicsObjectManager<LightsManager, LightData, DrasarioLight>.Unregister(_lightHandles[lp]);
                }
                // Null marks the lights as unloaded, so a second call does nothing.
                _lightHandles = null;
            }
        }

        //--------------------------------------------------------------------
        public bool Load(WeatherType weatherType)
        {
            // Lights are registered before the climate is checked, so they stay registered even
            // when Load returns false.
            LoadLights();

            var asyncInfo = new ReflectionProbeData.AsyncTextureInfo();
            // A weather with no entry returns false.
            if (_climates != null && _climates.TryGetValue(weatherType, out var climateData))
            {
                // A null seed array still returns true, with no probes registered.
                if(climateData.reflectionProbesSpawnSeeds != null)
                {
                    if (climateData.reflectionProbesBigFile == null)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "ReflectionProbesBigFile is invalid");
                        return false;
                    }

                    _currentBigFile = climateData.reflectionProbesBigFile;
                    // Uses the big file type from the streaming preferences. GetFileHandle below
                    // is given the same type.
                    TextureCubeBigFile.Initialize(ref climateData.reflectionProbesBigFile, TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse);

                    var root = climateData.reflectionProbesBigFile.TOC.Root as TextureCubeBigFileRoot;
                    int reflectionProbeCount = climateData.reflectionProbesSpawnSeeds.Length;

                    // Every seed gets a handle, whether or not it has a custom texture.
                    _reflectionProbeHandles = new int[reflectionProbeCount];
                    for (int rp = 0; rp < reflectionProbeCount; rp++)
                    {
                        var textureHash = climateData.reflectionProbesSpawnSeeds[rp].customTextureHash;
                        if (textureHash.isValid)
                        {
                            // An unknown hash is logged, but the probe is still registered below
                            // without texture info.
                            if (!climateData.reflectionProbesBigFile.textureHashesToIndices.TryGetValue(textureHash, out var index))
                            {
                                IDrasarioLogger.LogError<GraphicsLogTag>(
                                    GetType().Name, 
                                    "Track ReflectionProbeSeed has invalid texture");
                            }
                            else
                            {
                                // Taken by ref so the element is read in place.
                                ref var textureData = ref root.texturesData[(int)index];
                                asyncInfo.hash = textureHash;
                                asyncInfo.description = textureData.description;
                                // Returns the handle of the file that holds this texture and
                                // writes its offset into asyncInfo.fileOffset.
                                asyncInfo.fileHandle = TextureCubeBigFile.GetFileHandle(ref climateData.reflectionProbesBigFile, TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse, index, out asyncInfo.fileOffset);
                                // The file is closed after the read only for the Shattered big file
                                // type.
                                asyncInfo.closeFile = TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse == StreamingPreferencesSettings.BigFileType.Shattered;
                                // climateData is a copy of the dictionary value, but the seed
                                // array is a reference, so this writes into the array held by the
                                // dictionary entry.
                                climateData.reflectionProbesSpawnSeeds[rp].data.customTextureAsyncInfo = asyncInfo;
                            }
                        }

                        _reflectionProbeHandles[rp] = GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Register(climateData.reflectionProbesSpawnSeeds[rp].data);
                    }
                }

                // Returns true even when some texture hashes were not found.
                return true;
            }
            return false;
        }

        //--------------------------------------------------------------------
        public void Unload()
        {
            if (_reflectionProbeHandles != null)
            {
                int reflectionProbeCount = _reflectionProbeHandles.Length;
                for (int rp = 0; rp < reflectionProbeCount; rp++)
                {
                    GraphicsObjectManager<ReflectionProbesManager, ReflectionProbeData, DrasarioReflectionProbe>.Unregister(_reflectionProbeHandles[rp]);
                }
                _reflectionProbeHandles = null;
            }

            // The lights are released after the probes, whether or not any probes were loaded.
            UnloadLights();

            if (_currentBigFile != null)
            {
                // Called only when Load reached the big file step, because _currentBigFile is set
                // there.
                TextureCubeBigFile.Finalize(ref _currentBigFile);
                _currentBigFile = null;
            }
        }
    }
}
