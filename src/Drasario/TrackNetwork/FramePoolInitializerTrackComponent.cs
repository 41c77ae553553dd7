/*
 * Turns serialized pool configurations into frame pool initializers for Track and runs them once,
 * at Start and outside editor mode. Object-pool configs map a type-name string to a
 * FrameObjectInitializer with a single size, and array-pool configs map one to a
 * FrameArrayInitializer with a size per capacity. Names with no match are logged and skipped. The
 * global enabled flag for Track's pools is taken from the track profile before any initializer
 * runs.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

using Logger = Drasario.Common.Logger;

namespace Drasario.TrackNetwork
{
    public class FramePoolInitializerTrackComponent : TrackPartComponent
    {
        /// <summary>
        /// Serialized through DtdSerializeField; CreateInitializersFromConfigs reads both config
        /// lists from it and edits the array entries in place.
        /// </summary>
        [DtdSerializeField] private FramePoolConfigs _configs = new FramePoolConfigs();
        /// <summary>
        /// Exposes the same instance, not a copy, so changes made through it reach the next
        /// CreateInitializersFromConfigs call.
        /// </summary>
        [HideInInspector] public FramePoolConfigs Configs => _configs;

        /// <summary>
        /// Guards TryInitializeFramePools so the pools are set up at most once per component.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Null until TryInitializeFramePools gets past its guard; OnDestroy releases the list.
        /// </summary>
        private List<IFramePoolInitializer> _initializers;

        protected override void Start()
        {
            base.Start();
            TryInitializeFramePools();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Still null if initialization never ran, for example in editor mode.
            if(_initializers != null)
            {
                _initializers.Clear();
                _initializers = null;
            }
        }

        public bool TryInitializeFramePools()
        {
            // Returns false with no side effects in editor mode or on a repeat call, so the return
            // value tells whether this call did the work.
            if(TrackTools.EditorMode || _initialized)
            {
                return false;
            }

            _initializers = CreateInitializersFromConfigs();

            // Set before any initializer runs.
            FramePoolManager<Track>.Enabled = Track.Profile.EnabledPools;
            foreach(IFramePoolInitializer initializer in _initializers)
            {
                initializer.Initialize();
            }

            _initialized = true;
            return true;
        }

        /// <summary>
        /// Builds a new list on each call and neither runs the initializers nor sets _initialized,
        /// but it does strip capacity-0 entries from the array configs.
        /// </summary>
        public List<IFramePoolInitializer> CreateInitializersFromConfigs()
        {
            List<IFramePoolInitializer> initializers = new List<IFramePoolInitializer>();

            foreach(var frameConfig in _configs.frameObjectPoolConfigs)
            {
                // A size-0 object pool yields no initializer and no log entry.
                if (frameConfig.size == 0) //Skip pools with size = 0
                {
                    continue;
                }
                IFramePoolInitializer initializer = CreateInitializer(frameConfig);
                if (initializer == null)
                {
                    Logger.LogError("Drasario.TrackNetwork", "Can't find a matching type for: " + frameConfig.type);
                    continue;
                }
                initializers.Add(initializer);
            }

            foreach(var frameConfig in _configs.frameArrayPoolConfigs)
            {
                // Removing the 0 key changes the serialized config itself, so the entry is also
                // gone for later calls; the remaining capacities still produce an initializer,
                // even when none are left.
                if (frameConfig.sizePerCapacity.ContainsKey(0)) //Drop the entry for capacity 0
                {
                    frameConfig.sizePerCapacity.Remove(0);
                }
                IFramePoolInitializer initializer = CreateInitializer(frameConfig);
                if (initializer == null)
                {
                    Logger.LogError("Drasario.TrackNetwork", "Can't find a matching type for: " + frameConfig.type);
                    continue;
                }
                initializers.Add(initializer);
            }
            return initializers;
        }

        /// <summary>
        /// Matches the exact type-name string in the config, including generic notation such as
        /// ResetableList`1[...]; any other spelling reaches default and returns null, which the
        /// caller logs.
        /// </summary>
        IFramePoolInitializer CreateInitializer(FramePoolConfigs.FrameObjectPoolConfig frameConfig)
        {
            switch(frameConfig.type)
            {
                case "ResetableList`1[Drasario.TrackNetwork.BlockInstance]":
                    return new FrameObjectInitializer<ResetableList<BlockInstance>, Track>(frameConfig.size);
                case "Drasario.TrackCommon.MeshData":
                    return new FrameObjectInitializer<MeshData, Track>(frameConfig.size);
                case "Drasario.TrackCommon.MeshRendererData":
                    return new FrameObjectInitializer<MeshRendererData, Track>(frameConfig.size);
                case "Drasario.TrackCommon.MeshCombineData":
                    return new FrameObjectInitializer<MeshCombineData, Track>(frameConfig.size);
                case "Drasario.TrackCommon.CombineGroup":
                    return new FrameObjectInitializer<CombineGroup, Track>(frameConfig.size);
                case "Drasario.TrackNetwork.BlockInstance":
                    return new FrameObjectInitializer<BlockInstance, Track>(frameConfig.size);
                case "Drasario.TrackNetwork.SubBlock":
                    return new FrameObjectInitializer<SubBlock, Track>(frameConfig.size);
                case "Drasario.TrackNetwork.BlockModel":
                    return new FrameObjectInitializer<BlockModel, Track>(frameConfig.size);
                default:
                    return null;
            }
        }

        /// <summary>
        /// "System.Int32[]" pools arrays whose elements are themselves int arrays, separate from
        /// the "System.Int32" pool.
        /// </summary>
        IFramePoolInitializer CreateInitializer(FramePoolConfigs.FrameArrayPoolConfig frameConfig)
        {
            switch(frameConfig.type)
            {
                case "UnityEngine.Vector3":
                    return new FrameArrayInitializer<UnityEngine.Vector3, Track>(frameConfig.sizePerCapacity);
                case "UnityEngine.Vector4":
                    return new FrameArrayInitializer<UnityEngine.Vector4, Track>(frameConfig.sizePerCapacity);
                case "System.Int32":
                    return new FrameArrayInitializer<int, Track>(frameConfig.sizePerCapacity);
                case "UnityEngine.Color32":
                    return new FrameArrayInitializer<UnityEngine.Color32, Track>(frameConfig.sizePerCapacity);
                case "UnityEngine.Vector2":
                    return new FrameArrayInitializer<UnityEngine.Vector2, Track>(frameConfig.sizePerCapacity);
                case "UnityEngine.BoneWeight":
                    return new FrameArrayInitializer<UnityEngine.BoneWeight, Track>(frameConfig.sizePerCapacity);
                case "UnityEngine.Matrix4x4":
                    return new FrameArrayInitializer<UnityEngine.Matrix4x4, Track>(frameConfig.sizePerCapacity);
                case "UnityEngine.Transform":
                    return new FrameArrayInitializer<UnityEngine.Transform, Track>(frameConfig.sizePerCapacity);
                case "System.Int32[]":
                    return new FrameArrayInitializer<int[], Track>(frameConfig.sizePerCapacity);
                default:
                    return null;
            }
        }
    }
}
