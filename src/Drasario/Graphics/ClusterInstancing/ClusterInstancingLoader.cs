/*
 * Sets up cluster instancing for a scene once graphics quality is ready. It creates a resources
 * loader, opens the streaming big files (cluster data, textures, meshes, splines) and checks that
 * the mesh and texture files match the serialized descriptions. It then initializes the static
 * ClusterInstancing system and adds the scene's instances. Each Update drives the resources
 * loader. OnDisable tears the loader, the ClusterInstancing state and the cluster data back down,
 * and a later re-enable loads everything again. Quality changes are forwarded only when the cached
 * settings differ from the current ones.
 */
using UnityEngine;
using Unity.Mathematics;
using Drasario.Common;
using Drasario.Graphics.Quality;
using Drasario.Streaming;
using Unity.Burst.Intrinsics;
using System.Runtime.CompilerServices;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// ExecuteInEditMode makes Start, OnEnable, Update and OnDisable run in the editor as well, so
    /// loading and teardown also happen outside play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class ClusterInstancingLoader : MonoBehaviour
    {
        [SerializeField] private ClusterInstancingInstanceData _instances = null;
        [SerializeField] private ClusterInstancingStreamingConfiguration _dataConfiguration = null;
        [SerializeField] private ClusterInstancingPrefabConfiguration _prefabConfiguration = null;
        [SerializeField] private ClusterInstancingSetting _settings;

        /// <summary>
        /// This and the next two limits are copied into the resources loader settings when
        /// EnableInstancing builds the loader.
        /// </summary>
        [SerializeField] private uint _maxConcurrentTextureLoad = 64;
        [SerializeField] private uint _maxConcurrentMeshLoad = 64;
        /// <summary>
        /// 16 * 1024 * 1024 gives a 16 MiB buffer for mesh loads.
        /// </summary>
        [SerializeField] private uint _meshLoadBufferSizeInBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Stays Shattered until EnableInstancing reads StreamingPreferencesSettings; Execute
        /// passes this value to every loader step.
        /// </summary>
        private StreamingPreferencesSettings.BigFileType _bigFileType = StreamingPreferencesSettings.BigFileType.Shattered;
        private ClusterInstancingResourcesLoader _resourcesLoader;
        /// <summary>
        /// Unity calls OnEnable before Start on first activation, so this flag keeps that first
        /// OnEnable from loading and leaves the first load to Start; later re-enables after
        /// OnDisable load again.
        /// </summary>
        private bool _alreadyLoadedOnce = false;

        /// <summary>
        /// Both cached quality settings are what OnQualityChanged compares against, so they must be
        /// refreshed whenever a change is forwarded.
        /// </summary>
        private ClusterInstancingQuality.Settings _clusterQualitySettings = ClusterInstancingQuality.Settings.Default;
        private ClusterInstancingTextureQuality.Settings _textureQualitySettings = ClusterInstancingTextureQuality.Settings.Default;

        /// <summary>
        /// Kept after setup because OnQualityChanged hands the same data and description to the
        /// texture quality path.
        /// </summary>
        private ClusterSerializedData _data;
        private ClusterSerializedDataDescription _dataDesc;

        public bool IsLoading() { return ClusterInstancingResourcesLoader.IsLoading(ref _resourcesLoader); }
        private void Start() { Load(); _alreadyLoadedOnce = true; }
        private void OnEnable() { if (_alreadyLoadedOnce) Load(); }
        private void OnDisable() { ResetInstancing(); }

        /// <summary>
        /// Runs EnableInstancing now if quality is already initialized, or defers it to the
        /// quality-initialized event.
        /// </summary>
        void Load()
        {
            if (GraphicsQuality.IsInitialized)
                EnableInstancing();
            else
                GraphicsQuality.qualityInitializedEventHandlers += EnableInstancing;
        }

        public void Update() { Execute(); }
        /// <summary>
        /// Does nothing until ClusterInstancing reports valid, so a failed or deferred
        /// EnableInstancing leaves the loader idle.
        /// </summary>
        void Execute()
        {
            if (!ClusterInstancing.IsValid())
                return;

            ClusterInstancingResourcesLoader.Execute(ref _resourcesLoader, ref _dataConfiguration.textureBigFile, ref _dataConfiguration.meshBigFile, _bigFileType, false);
        }
        /// <summary>
        /// The early returns before the loader is created leave nothing allocated. The returns
        /// after it leave the loader created but ClusterInstancing uninitialized, so Execute stays
        /// idle and ResetInstancing still disposes the loader.
        /// </summary>
        public unsafe void EnableInstancing()
        {
            // Unsubscribes first so a deferred call runs once even if it returns early; removing a
            // handler that was never added does nothing.
            GraphicsQuality.qualityInitializedEventHandlers -= EnableInstancing;

            if (_dataConfiguration == null)
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>(GetType().Name, "Configuration is null.");
                return;
            }

            ClusterInstancingQuality clusterQuality = GraphicsQuality.GetQuality<ClusterInstancingQuality>();
            if(clusterQuality == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Could not find cluster quality.");
                return; 
            }

            ClusterInstancingTextureQuality textureQuality = GraphicsQuality.GetQuality<ClusterInstancingTextureQuality>();
            if(textureQuality == null)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Could not find texture quality.");
                return;
            }
            
            //Create resources loader
            {
                _clusterQualitySettings = clusterQuality.settings;
                _textureQualitySettings = textureQuality.settings;

                // The texture array size and buffer and texture counts are fixed here; only the
                // concurrency and buffer-size limits come from the inspector.
                ClusterInstancingResourcesLoaderSettings loaderSettings = new ClusterInstancingResourcesLoaderSettings() 
                {
                    maxTextureArraySize = 8192,
                    maxConcurrentTextureLoad = _maxConcurrentTextureLoad,
                    maxConcurrentMeshLoad = _maxConcurrentMeshLoad,
                    meshLoadBufferSizeInBytes = _meshLoadBufferSizeInBytes,
                    maxBufferCount = 2048,
                    maxTextureCount = 2048
                }; 

                _resourcesLoader = ClusterInstancingResourcesLoader.Create(in loaderSettings);
            }

            // With no preferences instance, the Shattered layout is used for every big file below.
            _bigFileType = StreamingPreferencesSettings.Instance != null ? StreamingPreferencesSettings.Instance.BigFileTypeToUse : StreamingPreferencesSettings.BigFileType.Shattered;

            // Reset before loading, so the coherency check and OnQualityChanged see fresh data
            // even when no cluster big file is configured.
            _data = new ClusterSerializedData();
            _dataDesc = new ClusterSerializedDataDescription();

            if(_dataConfiguration.clusterBigFile != null)
            {
                ClusterInstancingBigFile.Initialize(ref _dataConfiguration.clusterBigFile, _bigFileType);

                // The loader rejects the data in two stages: first when allocation and load fail,
                // then when the loaded data fails ClusterSerializedData.IsValid.
                if (!ClusterInstancingBigFile.AllocateLoadDataImmediate(ref _dataConfiguration.clusterBigFile, _bigFileType, out _data, out _dataDesc))
                {
                    IDrasarioLogger.LogWarning<GraphicsLogTag>(GetType().Name, "Invalid ClusterInstancing data.");
                    return;
                }

                if (!ClusterSerializedData.IsValid(in _data))
                {
                    IDrasarioLogger.LogWarning<GraphicsLogTag>(GetType().Name, "Invalid ClusterInstancing data.");
                    return;
                }
            }

            if (_dataConfiguration.textureBigFile != null) 
                TextureBigFile.Initialize(ref _dataConfiguration.textureBigFile, _bigFileType);

            if (_dataConfiguration.meshBigFile != null) 
                MeshBigFile.Initialize(ref _dataConfiguration.meshBigFile, _bigFileType);

            Vector3[] splineData = null;
            if (_dataConfiguration.splineBigFile != null)
            {
                SplineBigFile.Initialize(ref _dataConfiguration.splineBigFile, _bigFileType);
                // Spline points are taken from the spline file's root and passed straight to
                // ClusterInstancing.Initialize.
                SplineBigFileRoot splineRoot = _dataConfiguration.splineBigFile.TOC.Root as SplineBigFileRoot;
                splineData = splineRoot.splinesData;
            }

            // Runs after the mesh and texture files are initialized, because it reads their
            // per-index file handles.
            if (!CheckStreamingCoherency(_data, in _dataDesc, _bigFileType, ref _dataConfiguration.meshBigFile, ref _dataConfiguration.textureBigFile))
                return;

            ClusterInstancingSetting settings = _settings;
            // Raises the instance capacity to fit the scene's instances, e.g. a configured 1000
            // with 1500 instances gives 1500, while 2000 with 1500 stays 2000.
            if(_instances != null)
                settings.maxInstanceCount = math.max(_settings.maxInstanceCount, (uint)_instances.instances.Length); 

            // Warn if a prefab is missing and then fallback to the parameter defined directly in the scene
            if (_prefabConfiguration != null)
            {
                int missingPrefabCount = 0;
                AssetGUID fallbackGUID = AssetGUID.Create(_prefabConfiguration.fallback);
                unsafe
                {
                    // Any LOD group whose GUID equals the fallback prefab's GUID gets zero
                    // object-space extents and is counted, so a single error reports how many used
                    // the fallback.
                    for (int i = 0; i < _dataDesc.lodGroupCount; ++i)
                    {
                        if (AssetGUID.AreEquals(_data.lodGroupGuids[i], fallbackGUID))
                        {
                            _data.lodGroupDescriptions[i].osExtents = float3.zero;
                            missingPrefabCount++;
                        }
                    }
                }
                if(missingPrefabCount > 0)
                    IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingLoader", $"Found {missingPrefabCount} prefabs that used fallback. Please clean up.");
            }

            // Receives the possibly raised settings and the quality settings cached above, so
            // later change checks start from these values.
            ClusterInstancing.Initialize(in _data, in _dataDesc, settings, _clusterQualitySettings , _textureQualitySettings, splineData);

            if (_dataConfiguration.textureBigFile != null)
                ClusterTextureStreamer.CheckTexturesValidity(ref _dataConfiguration.textureBigFile, _bigFileType);

            if (_instances != null)
                ClusterInstancing.AddInstanceArrayBatch(in _instances.instances);

            // Removing before adding keeps exactly one subscription when EnableInstancing runs
            // again after a re-enable.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
        }

        /// <summary>
        /// Undoes EnableInstancing in order: stop quality callbacks, dispose the loader, reset the
        /// static system, then free the cluster data if a configuration exists.
        /// </summary>
        public void ResetInstancing()
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            ClusterInstancingResourcesLoader.Dispose(ref _resourcesLoader);
            ClusterInstancing.Reset();

            if (_dataConfiguration != null)
                ClusterInstancingBigFile.FreeData(ref _dataConfiguration.clusterBigFile);
        }

        // API
        public void Initialize(ClusterInstancingStreamingConfiguration dataConfiguration, ClusterInstancingInstanceData instances)
        {
            _dataConfiguration = dataConfiguration;
            _instances = instances;
        }

        public void GetConfiguration(out ClusterInstancingStreamingConfiguration dataConfiguration, out ClusterInstancingInstanceData instances, out ClusterInstancingPrefabConfiguration prefabConfiguration)
        {
            dataConfiguration = _dataConfiguration;
            instances = _instances;
            prefabConfiguration = _prefabConfiguration;
        }
        // END API

        // Events
        public void OnQualityChanged()
        {
            if (!ClusterInstancing.IsValid())
                return;

            // ClusterQuality
            ClusterInstancingQuality clusterQualityHelper = GraphicsQuality.GetQuality<ClusterInstancingQuality>();
            if (clusterQualityHelper != null && ClusterInstancingQuality.Settings.HasChanged(_clusterQualitySettings, clusterQualityHelper.settings))
            {
                ClusterInstancing.OnClusterQualityChanged(clusterQualityHelper.settings);
                _clusterQualitySettings = clusterQualityHelper.settings;
            }

            // TextureQuality
            ClusterInstancingTextureQuality textureQualityHelper = GraphicsQuality.GetQuality<ClusterInstancingTextureQuality>();
            if (textureQualityHelper != null && ClusterInstancingTextureQuality.Settings.HasChanged(_textureQualitySettings, textureQualityHelper.settings))
            {
                // A failed data check returns before the texture cache is updated, so the same
                // change is detected again on the next event.
                if (!ClusterSerializedData.IsValid(in _data))
                {
                    IDrasarioLogger.LogWarning<GraphicsLogTag>(GetType().Name, "Invalid ClusterInstancing data.");
                    return;
                }

                // Receives the serialized _settings rather than the adjusted instance count built
                // in EnableInstancing.
                ClusterInstancing.OnTextureQualityChanged(textureQualityHelper.settings, _settings, _data, _dataDesc);
                _textureQualitySettings = textureQualityHelper.settings;
            }
        }
        // END Events

        private unsafe static bool CheckStreamingCoherency(ClusterSerializedData data, in ClusterSerializedDataDescription dataDesc, StreamingPreferencesSettings.BigFileType mode, ref MeshBigFile meshBigFile, ref TextureBigFile textureBigFile)
        {
            if (meshBigFile != null)
            {
                int meshCount = dataDesc.meshCount;
                for (int i = 0; i < meshCount; ++i)
                {
                    // Reads by pointer, so meshesAssets must hold at least meshCount entries.
                    ClusterMeshAssetData meshAsset = *(data.meshesAssets + i);
                    int vertexCount; int triangleCount2; int triangleCount3; int indexCount; long sizeInBytes;
                    MeshBigFile.FileHandle meshBigFileHandle = MeshBigFile.GetFileHandle(ref meshBigFile, mode, (uint)i, out vertexCount, out triangleCount3, out indexCount, out triangleCount2, out sizeInBytes);

                    if (meshBigFileHandle != null)
                    {
                        if (meshAsset.vertexBufferCount != vertexCount || meshAsset.indexBufferCount != indexCount)
                        {
                            IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingLoader", "Incoherency data found in mesh big file for " + meshBigFileHandle.path + " mesh.");
                            return false;
                        }
                    }
                    else
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingLoader", "Incoherency data found in mesh big file. On ore more meshes are missing.");
                        return false;
                    }
                }
            }

            if (textureBigFile != null)
            {
                int textureCount = dataDesc.textureCount;
                for (int i = 0; i < textureCount; ++i)
                {
                    // Reads by pointer, so textures must hold at least textureCount entries.
                    ClusterTextureAssetData textureAsset = *(data.textures + i);

                    int width; int height; int mipCount;
                    UnityEngine.Experimental.Rendering.GraphicsFormat format;
                    TextureBigFile.FileHandle textureHandle = TextureBigFile.GetFileHandle(ref textureBigFile, mode, (uint)i, out width, out height, out mipCount, out format, out long sizeInBytes);

                    if (textureHandle != null)
                    {
                        if (textureAsset.width != width || textureAsset.height != height || textureAsset.mipCount != mipCount)
                        {
                            IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingLoader", "Incoherency data found in texture big file for " + textureHandle.path + " texture.");
                            return false;
                        }
                    }
                    else
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>("ClusterInstancingLoader", "Incoherency data found in texture big file. One or more textures are missing.");
                        return false;
                    }

                }
            }

            return true;
        }
    }
}
