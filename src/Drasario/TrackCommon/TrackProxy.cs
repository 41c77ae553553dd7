/*
 * Contract that the current-track implementation fulfils; CurrentTrack forwards its static members
 * to the instance held in TrackPlugin.Proxy. Beyond what CurrentTrack wraps, it reaches into
 * network environment conversion, streaming-asset loading, the main vehicle, race state and race
 * events, and billboard, lightmap and render-settings options. Several getters report through out
 * or ref parameters with a bool result instead of returning the value.
 */
using Drasario.TrackCommon.Track;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.TrackCommon
{
    public interface TrackProxy
    {
        TrackSystem CurrentTrackSystem { get; }
        GameObject GameObject { get; }

        bool HasCurrentTrack { get; }
        int BlockCount { get; }
        int ItemCount { get; }

        bool IsClosed { get; }
        bool IsLooping { get; }
        bool IsStreaming { get; }
        bool IsStreamingLoadingOrUnloading { get; }

        bool VisibilityEnabled { get; set; }
        bool Deformed { get; }
        /// <summary>
        /// CurrentTrack exposes this as GetCameraTargetNearestBlockIndex().
        /// </summary>
        int CameraNearestBlockIndex { get; }

        bool EnableFirstRoundAboutSignAnimations { get; set; }
        bool EnableLastRoundAboutSignAnimations { get; set; }

        ITrackEnvironment SubEnvironment { get; }
        event Action<int, bool> BlockVisibilityChanged;

        /// <summary>
        /// Deformation and block install/uninstall events; CurrentTrack subscribes to these with
        /// remove-then-add.
        /// </summary>
        event Action StaticPostDeformEvent;
        event Action PostDeformBlocksEvent;
        event Action<int> BlockPreUninstallEvent;
        event Action<int> BlockPostInstallEvent;
        event Action<int> BlockPostDeformEvent;
        event Action StaticPreDeformEvent;
        event Action PostDeformEvent;
        event Action PreDeformEvent;

        event Action<bool> EnterTunnelEvent;

        bool IsBlockDeformable(BlockIndexer blockIndexer);
        bool IsBlockRoundAbout(BlockIndexer blockIndexer);
        bool IsBlockVisible(BlockIndexer blockIndexer);

        Matrix4x4 GetBlockLocalToWorld(BlockIndexer blockIndexer);
        GameObject GetBlockModel(BlockIndexer blockIndexer);

        ITrackPreviewMeshGenerator CreateMiniMapRenderer(int blockVisibility);
        ITrackPreviewMeshGenerator CreateMiniMapRenderer(int blockVisibility, float[] markersTime, bool isClosed, bool isReversed, float markerSizeInMeters, float directionSizeInMeters);
        void Deform();
        INearestBlock NewNearestBlock();

        Matrix4x4 GetTransformRoadCenter(float time);
        float GetRoadScale(float time);

        Vector3 GetPosition(BlockIndexer blockIndexer, float bezierTime);
        Vector3 GetTangent(BlockIndexer blockIndexer, float bezierTime);
        float GetRollAngle(BlockIndexer blockIndexer);

        void SetStreamingTimeBudget(float budgetInSeconds);
        void TryStartStreaming(Vector3 position, Vector3 forward, bool synchroneStart);
        void TryUpdateBlocksVisibility();

        GameObject GetBlockRootMesh(BlockIndexer blockIndexer);
        Bounds ComputeBounds();

        /// <summary>
        /// Takes and returns ScriptableObject, so the caller must cast the converted environment to
        /// its concrete type.
        /// </summary>
        ScriptableObject ConvertToTrackNetworkEnvironment(ScriptableObject environment);
        Type TrackAnimationTriggerOldType { get; }
        Camera CameraMain { get; }
        /// <summary>
        /// The outcome is handed to callback as a byte array and a bool rather than returned.
        /// </summary>
        void TryDeserializeStreamingAssets(string folder, string fileName, Action<byte[], bool> callback);

        GameObject GetCompiledObject(GameObject gameObject);

        void GetActiveCameras(List<Camera> cameras, List<Vector3> raceForwards);
        GameObject MainVehicle { get; }
        /// <summary>
        /// Velocity is written to the out parameter with a bool result alongside it, as with
        /// GetRaceOrTrackStartTime.
        /// </summary>
        bool GetMainVehicleLongitudinalVelocity(out float velocity);
        void SetMainVehicleReverb(AudioReverbPreset reverb);

        bool GetRaceOrTrackStartTime(out float time);

        TrackRaceModeStatus RaceModeStatus { get; }
        event Action RestartRaceEvent;
        event Action<bool> PauseRaceEvent;


        bool IgnoreMeshTangents { get; }

        bool WooshEnabled { get; }
        AudioMixerGroup WooshMixer { get; }

        /// <summary>
        /// Writes two counts, front and back, in one call.
        /// </summary>
        void GetBlockVisibilityCount(out int front, out int back);

        /// <summary>
        /// These take the caller's current value by ref, so an implementation can keep or replace
        /// it, and return a bool with it.
        /// </summary>
        bool GetTrackBlockMaxCost(ref int value);
        int GetLightmapSize();

        bool GetBillboardSortResolutionInMeter(ref float value);
        bool GetBillboardSortThreshold(ref float value);
        bool GetBillboardVisibilityCullingInDirectMode(ref bool value);

        RuntimeLightmapSettings RuntimeLightmapSettings { get; }
        bool SetRuntimeLightmapSkyColor(Material createLightmapMaterial);

        Type RenderSettingsComponentType { get; }
        void SetRenderSettingsSkydomeRotationY(float rotation);
        void SetRenderSettingsSkyColor(Color downSkyColor, Color upSkyColor, float specularFade);
        /// <summary>
        /// Note the order: up colour then down colour, the reverse of SetRenderSettingsSkyColor,
        /// which takes down then up.
        /// </summary>
        bool GetRenderSettingsSkyColor(ref Color upSkyColor, ref Color downSkyColor);
    }
}
