/*
 * Component, active in edit mode as well as play mode, that loads procedural placement data from
 * the configured big file and starts the static cluster instancing placement system with its
 * serialized limits, then shuts both down when disabled. Because that system is static, every
 * enabled loader writes the same shared state.
 */
using Drasario.Common;
using Drasario.Graphics.ProceduralPlacement;
using Drasario.Streaming;
using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
    [ExecuteInEditMode]
    public class ClusterInstancingProceduralPlacementLoader : MonoBehaviour
    {
        #region Data
        [SerializeField] private ProceduralPlacement.ProceduralPlacementConfiguration _configuration;
        #endregion
        
        #region Instantiate

        [SerializeField] private int _seed = 1234;
        [SerializeField] private uint _maxRequestCount = 512;
        /// <summary>
        /// Passed as maxConcurrentComputeCount, so it sets how many GPU slots exist, each holding
        /// _maxInstancePerCompute instances.
        /// </summary>
        [SerializeField] private uint _maxComputePerFrame = 16;
        [SerializeField] private uint _maxInstancePerCompute = 8192;
        #endregion

        #region Compute

        [SerializeField] private ComputeShader _computeShader;
        #endregion

        private void OnEnable()
        {
            if (_configuration == null)
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>(this.GetType().Name, "Configuration is null.");
                return;
            }

            // Falls back to Monolithic when the preferences singleton is absent.
            var type = TrueSingleton<StreamingPreferencesSettings>.Instance?.BigFileTypeToUse ??
                       StreamingPreferencesSettings.BigFileType.Monolithic;
            
            if (_configuration.bigFile != null)
            {
                ProceduralPlacementBigFile.Initialize(ref _configuration.bigFile, type);
                
                // The data is loaded synchronously here, and Initialize does nothing if it fails
                // validation.
                ClusterInstancingProceduralPlacement.Initialize(
                    ProceduralPlacementBigFile.AllocateLoadDataImmediate(ref _configuration.bigFile, type, 
                        out var dataDesc),
                    dataDesc,
                    _computeShader, _seed,
                    _maxRequestCount, _maxComputePerFrame, _maxInstancePerCompute);
            }
        }

        private void OnDisable()
        {
            // Mirrors the OnEnable condition; the system is disposed before FreeData releases the
            // data it was built from.
            if (_configuration != null && _configuration.bigFile != null)
            {
                // Dispose system only if it was initialized first.
                ClusterInstancingProceduralPlacement.Dispose();
                ProceduralPlacementBigFile.FreeData(ref _configuration.bigFile);
            }
        }
    }
}
