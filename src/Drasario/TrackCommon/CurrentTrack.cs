/*
 * Static facade that hands every property, method and event of the current track to the TrackProxy
 * in TrackPlugin.Proxy. Callers reach track state, per-block geometry, deformation, streaming and
 * minimap generation without holding the proxy themselves. The proxy is looked up again on each
 * access and nothing is cached here, so whatever TrackPlugin.Proxy holds at call time serves the
 * call. Event accessors remove a handler before adding it, so subscribing the same handler
 * repeatedly through this class keeps one registration instead of stacking calls.
 */
using Drasario.TrackCommon.Track;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackCommon
{
    /// <summary>
    /// Carries no state of its own; every member is static and goes through Proxy.
    /// </summary>
    public class CurrentTrack
    {
        static TrackProxy Proxy => TrackPlugin.Proxy;

        /// <summary>
        /// Reads through the proxy, so it reports whether the proxy has a current track, not
        /// whether a proxy has been set; a null proxy would throw here as in any other member.
        /// </summary>
        public static bool HasInstance => Proxy.HasCurrentTrack;

        public static TrackSystem CurrentTrackSystem => Proxy.CurrentTrackSystem;

        public static GameObject GameObject => Proxy.GameObject;
        public static int BlockCount => Proxy.BlockCount;
        public static int ItemCount => Proxy.ItemCount;
        public static bool IsClosed => Proxy.IsClosed;
        public static bool IsLooping => Proxy.IsLooping;
        public static bool IsStreaming => Proxy.IsStreaming;
        public static bool IsStreamingLoadingOrUnloading => Proxy.IsStreamingLoadingOrUnloading;
        /// <summary>
        /// Setters write straight through to the proxy; the value read back is whatever the proxy
        /// then reports.
        /// </summary>
        public static bool VisibilityEnabled { get => Proxy.VisibilityEnabled; set => Proxy.VisibilityEnabled = value; }
        public static bool Deformed => Proxy.Deformed;

        public static bool EnableFirstRoundAboutSignAnimations { get => Proxy.EnableFirstRoundAboutSignAnimations; set => Proxy.EnableFirstRoundAboutSignAnimations = value; }
        public static bool EnableLastRoundAboutSignAnimations { get => Proxy.EnableLastRoundAboutSignAnimations; set => Proxy.EnableLastRoundAboutSignAnimations = value; }

        public static ITrackEnvironment SubEnvironment => Proxy.SubEnvironment;

        public static Camera CameraMain => Proxy.CameraMain;

        /// <summary>
        /// The int and bool arguments come from the proxy unchanged; this wrapper only manages
        /// subscription.
        /// </summary>
        public static event Action<int, bool> BlockVisibilityChanged
        {
            // Removing first means a second add of the same delegate replaces the first instead of
            // making it fire twice.
            add { Proxy.BlockVisibilityChanged -= value; Proxy.BlockVisibilityChanged += value; }
            remove { Proxy.BlockVisibilityChanged -= value; }
        }

        public static bool IsBlockDeformable(BlockIndexer blockIndexer) => Proxy.IsBlockDeformable(blockIndexer);
        public static bool IsBlockRoundAbout(BlockIndexer blockIndexer) => Proxy.IsBlockRoundAbout(blockIndexer);
        public static bool IsBlockVisible(BlockIndexer blockIndexer) => Proxy.IsBlockVisible(blockIndexer);

        public static Matrix4x4 GetBlockLocalToWorld(BlockIndexer blockIndexer) => Proxy.GetBlockLocalToWorld(blockIndexer);
        public static GameObject GetBlockModel(BlockIndexer blockIndexer) => Proxy.GetBlockModel(blockIndexer);

        /// <summary>
        /// Both overloads return the generator the proxy creates; the longer one forwards marker
        /// times, closure, direction and sizes in meters untouched.
        /// </summary>
        public static ITrackPreviewMeshGenerator CreateMiniMapRenderer(int blockVisibility) => Proxy.CreateMiniMapRenderer(blockVisibility);
        public static ITrackPreviewMeshGenerator CreateMiniMapRenderer(int blockVisibility, float[] markersTime, bool isClosed, bool isReversed, float markerSizeInMeters, float directionSizeInMeters)
        {
            return Proxy.CreateMiniMapRenderer(blockVisibility, markersTime, isClosed, isReversed, markerSizeInMeters, directionSizeInMeters);
        }
        public static void Deform() => Proxy.Deform();

        /// <summary>
        /// Same remove-then-add rule as BlockVisibilityChanged, repeated for each deform, install,
        /// uninstall and tunnel event below.
        /// </summary>
        public static event Action StaticPostDeformEvent
        {
            add { Proxy.StaticPostDeformEvent -= value; Proxy.StaticPostDeformEvent += value; }
            remove { Proxy.StaticPostDeformEvent -= value; }
        }
        public static event Action PostDeformBlocksEvent
        {
            add { Proxy.PostDeformBlocksEvent -= value; Proxy.PostDeformBlocksEvent += value; }
            remove { Proxy.PostDeformBlocksEvent -= value; }
        }
        public static event Action<int> BlockPreUninstallEvent
        {
            add { Proxy.BlockPreUninstallEvent -= value; Proxy.BlockPreUninstallEvent += value; }
            remove { Proxy.BlockPreUninstallEvent -= value; }
        }
        public static event Action<int> BlockPostInstallEvent
        {
            add { Proxy.BlockPostInstallEvent -= value; Proxy.BlockPostInstallEvent += value; }
            remove { Proxy.BlockPostInstallEvent -= value; }
        }
        public static event Action<int> BlockPostDeformEvent
        {
            add { Proxy.BlockPostDeformEvent -= value; Proxy.BlockPostDeformEvent += value; }
            remove { Proxy.BlockPostDeformEvent -= value; }
        }
        public static event Action StaticPreDeformEvent
        {
            add { Proxy.StaticPreDeformEvent -= value; Proxy.StaticPreDeformEvent += value; }
            remove { Proxy.StaticPreDeformEvent -= value; }
        }
        public static event Action PostDeformEvent
        {
            add { Proxy.PostDeformEvent -= value; Proxy.PostDeformEvent += value; }
            remove { Proxy.PostDeformEvent -= value; }
        }
        public static event Action PreDeformEvent
        {
            add { Proxy.PreDeformEvent -= value; Proxy.PreDeformEvent += value; }
            remove { Proxy.PreDeformEvent -= value; }
        }

        public static event Action<bool> EnterTunnelEvent
        {
            add { Proxy.EnterTunnelEvent -= value; Proxy.EnterTunnelEvent += value; }
            remove { Proxy.EnterTunnelEvent -= value; }
        }

        /// <summary>
        /// Each call asks the proxy for an INearestBlock, which maps world positions to a block
        /// index and a track time.
        /// </summary>
        public static INearestBlock NewNearestBlock() => Proxy.NewNearestBlock();
        public static Matrix4x4 GetTransformRoadCenter(float time) => Proxy.GetTransformRoadCenter(time);
        public static float GetRoadScale(float time) => Proxy.GetRoadScale(time);

        /// <summary>
        /// Block-local queries take a BlockIndexer plus a bezierTime along that block's curve.
        /// </summary>
        public static Vector3 GetPosition(BlockIndexer blockIndexer, float bezierTime) => Proxy.GetPosition(blockIndexer, bezierTime);
        public static Vector3 GetTangent(BlockIndexer blockIndexer, float bezierTime) => Proxy.GetTangent(blockIndexer, bezierTime);
        public static float GetRollAngle(BlockIndexer blockIndexer) => Proxy.GetRollAngle(blockIndexer);

        public static void SetStreamingTimeBudget(float budgetInSeconds) => Proxy.SetStreamingTimeBudget(budgetInSeconds);
        /// <summary>
        /// synchroneStart is forwarded as given; whether startup blocks is decided by the proxy.
        /// </summary>
        public static void TryStartStreaming(Vector3 position, Vector3 forward, bool synchroneStart) => Proxy.TryStartStreaming(position, forward, synchroneStart);
        public static void TryUpdateBlocksVisibility() => Proxy.TryUpdateBlocksVisibility();

        public static GameObject GetBlockRootMesh(BlockIndexer blockIndexer) => Proxy.GetBlockRootMesh(blockIndexer);

        public static Bounds ComputeBounds() => Proxy.ComputeBounds();
        /// <summary>
        /// Method form of the proxy's CameraNearestBlockIndex property.
        /// </summary>
        public static int GetCameraTargetNearestBlockIndex() => Proxy.CameraNearestBlockIndex;

        /// <summary>
        /// The caller owns both lists and the proxy fills them, so this class allocates nothing per
        /// call.
        /// </summary>
        public static void GetActiveCameras(List<Camera> cameras, List<Vector3> raceForwards)
        {
            Proxy.GetActiveCameras(cameras, raceForwards);
        }
    }
}
