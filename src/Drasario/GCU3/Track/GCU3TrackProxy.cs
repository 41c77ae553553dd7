/*
 * Adapts the TrackNetwork track system to the shared TrackCommon.TrackProxy interface, and
 * installs itself as TrackCommon.TrackPlugin.Proxy from its static constructor. Most members read
 * TrackNetwork.Track.Current on every call and return a neutral value (null, zero, false,
 * Vector3.zero or Matrix4x4.identity) when no track is loaded, so little state outlives a track
 * change: only a static camera-frame list and the last path item found. Block queries pass through
 * GetTrackNetworkBlock, which picks one of three lookups from the indexer's Indexing mode. When
 * the track's TrackRaces component has applied race data, block counts, closure and path-index
 * lookups use that race's path-ordered blocks instead of the full block list. Events whose
 * signatures match are forwarded as they are, and the others are wrapped in DelegateProxy
 * subclasses so that a later remove can find the wrapper from the caller's original handler.
 */
using Drasario.Racing.Actor.VehicleActor;
using System;
using System.Collections.Generic;
using Drasario.GCU3.Anticheat;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.Racing.Actor;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using Drasario.Racing.Racer;
using Drasario.RoadGraph;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Track
{
    using VehicleActor = Drasario.Racing.Actor.VehicleActor;
    using RaceMode = Drasario.Racing.Game.RaceMode;
    public sealed class GCU3TrackProxy : TrackCommon.TrackProxy
    {
        /// <summary>
        /// Signature shared by the three block lookups, so that one of them can be chosen by
        /// position in IndexingMethods.
        /// </summary>
        private delegate TrackNetwork.Block BlockIndexingDelegate(int index);

        #region Static

        /// <summary>
        /// Reused by GetActiveCameras and GetMainCamera; GetActiveFrames clears and refills it on
        /// each call, so its contents only hold until the next call.
        /// </summary>
        private static List<CameraManagerFrame> _cachedActiveFrames = new List<CameraManagerFrame>();

        /// <summary>
        /// Output slot for GetPositionRec in GetTransformRoadCenter; it is overwritten on each call
        /// and holds the path item from the last lookup.
        /// </summary>
        private PathItem<RoadNode, RoadArc> _bufferedPathItem;

        /// <summary>
        /// GetTrackNetworkBlock indexes this table with the numeric value of the indexer's Indexing
        /// mode, so the order must match that enum: slot 0 looks up by unique id, slot 1 by
        /// position in the track's full block list, slot 2 by position along the applied race path.
        /// </summary>
        private static readonly BlockIndexingDelegate[] IndexingMethods = new BlockIndexingDelegate[3]
        {
            GetTrackNetworkBlockByUniqueId,
            GetTrackNetworkBlockByGlobalIndex,
            GetTrackNetworkBlockByUsedPathIndex,
        };

        /// <summary>
        /// Runs the first time the type is used and assigns a fresh instance as the plugin proxy,
        /// so TrackCommon code reaches this class only through that registered instance.
        /// </summary>
        static GCU3TrackProxy()
        {
            TrackCommon.TrackPlugin.Proxy = new GCU3TrackProxy();
        }

        #endregion

        #region TrackProxy

        #region Block
        /// <summary>
        /// A block that cannot be resolved counts as not deformable; the same false fallback
        /// applies to the roundabout and visibility checks below.
        /// </summary>
        bool TrackCommon.TrackProxy.IsBlockDeformable(TrackCommon.BlockIndexer blockIndexer)
        {
            var block = GetTrackNetworkBlock(blockIndexer);

            return block != null && block.Deformable;
        }

        bool TrackCommon.TrackProxy.IsBlockRoundAbout(TrackCommon.BlockIndexer blockIndexer)
        {
            var block = GetTrackNetworkBlock(blockIndexer);

            return block != null && block.IsRoundAbout;
        }

        /// <summary>
        /// Reads activeSelf on the block's root mesh, which is the object's own active flag and
        /// ignores whether its parents are active.
        /// </summary>
        bool TrackCommon.TrackProxy.IsBlockVisible(TrackCommon.BlockIndexer blockIndexer)
        {
            var block = GetTrackNetworkBlock(blockIndexer);

            return block != null && block.RootMesh.activeSelf;
        }

        /// <summary>
        /// Returns the block model's local-to-world matrix as computed by BlockGraphUpdater, or
        /// Matrix4x4.identity when the indexer resolves to no block.
        /// </summary>
        Matrix4x4 TrackCommon.TrackProxy.GetBlockLocalToWorld(TrackCommon.BlockIndexer blockIndexer)
        {
            var block = GetTrackNetworkBlock(blockIndexer);
            if (block != null)
            {
                return TrackNetwork.BlockGraphUpdater.GetModelLocalToWorld(block);
            }

            return Matrix4x4.identity;
        }

        GameObject TrackCommon.TrackProxy.GetBlockModel(TrackCommon.BlockIndexer blockIndexer)
        {
            var block = GetTrackNetworkBlock(blockIndexer);
            if (block != null)
            {
                return block.Model;
            }

            return null;
        }
        #endregion

        #region PreviewRenderer
        /// <summary>
        /// Builds a preview mesh generator for the current track from only a block visibility
        /// value; returns null when no track is loaded.
        /// </summary>
        TrackCommon.ITrackPreviewMeshGenerator TrackCommon.TrackProxy.CreateMiniMapRenderer(int blockVisibility)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                return new TrackNetwork.TrackPreviewMeshGenerator(currentTrack, blockVisibility);
            }

            return null;
        }

        /// <summary>
        /// Same as the overload above, but also passes the marker times, closed and reversed flags,
        /// and marker and direction arrow sizes in meters through to the generator.
        /// </summary>
        TrackCommon.ITrackPreviewMeshGenerator TrackCommon.TrackProxy.CreateMiniMapRenderer
        (
            int blockVisibility, float[] markersTime, bool isClosed, bool isReversed,
            float markerSizeInMeters, float directionSizeInMeters)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                return new TrackNetwork.TrackPreviewMeshGenerator(currentTrack, blockVisibility, markersTime, isClosed, isReversed, markerSizeInMeters,
                    directionSizeInMeters);
            }

            return null;
        }
        #endregion

        #region Deformation
        /// <summary>
        /// Asks the current track's deformer to deform; with no current track the call does
        /// nothing.
        /// </summary>
        void TrackCommon.TrackProxy.Deform()
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                currentTrack.Deformer.Deform();
            }
        }
        #endregion

        #region Nearest Block
        /// <summary>
        /// Each call creates a new NearestBlock bound to the current track, or returns null when no
        /// track is loaded.
        /// </summary>
        TrackCommon.INearestBlock TrackCommon.TrackProxy.NewNearestBlock()
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                return new TrackNetwork.NearestBlock(currentTrack);
            }

            return null;
        }
        #endregion

        #region RoadCenter

        /// <summary>
        /// Maps a time along the track to the road-center transform. When race data is applied,
        /// time is scaled by the race path length and the path is walked from its start: with a
        /// PathLength of 1200 and time 0.25 the lookup distance is 300. Without race data, the time
        /// is split into an arc index and a time on that arc of the road graph. The result is
        /// identity when no track is loaded or the path lookup finds no item.
        /// </summary>
        public Matrix4x4 GetTransformRoadCenter(float time)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                var trackRaces = currentTrack.GetComponent<TrackNetwork.TrackRaces>();
                if (trackRaces != null && trackRaces.CurrentlyAppliedRaceData != null)
                {
                    var raceDistance = trackRaces.CurrentlyAppliedRaceData.PathLength * time;
                    // Writes the found item into _bufferedPathItem, which the null check below
                    // relies on.
                    trackRaces.CurrentlyAppliedRaceData.PathStart.GetPositionRec(raceDistance, out _bufferedPathItem);
                    if (_bufferedPathItem != null)
                    {
                        return _bufferedPathItem.GetTransformRoadCenter();       
                    }

                    // Logs the failing time and falls back to identity rather than throwing.
                    Logger.LogError(nameof(GCU3TrackProxy), "Unable to GetTransformRoadCenter for time " + time);
                    return Matrix4x4.identity;
                }

                // Without applied race data the time refers to the whole road graph, so
                // NearestBlock converts it into an arc index and a time local to that arc.
                TrackNetwork.NearestBlock.ContiniousTimeToArcTime(currentTrack, time, out var arcIndex, out var arcTime);
                return currentTrack.RoadGraph.Arcs[arcIndex].GetTransformRoadCenter(arcTime);
            }

            return Matrix4x4.identity;
        }

        /// <summary>
        /// Takes the x component of the scale of the road-center transform at that time; returns 0
        /// without a current track.
        /// </summary>
        float TrackCommon.TrackProxy.GetRoadScale(float time)
        {
            return TrackNetwork.Track.Current == null ? 0.0f : GetTransformRoadCenter(time).GetScale().x;
        }

        #endregion

        #region Evaluations
        /// <summary>
        /// Evaluates the resolved block's Bezier curve at bezierTime; an unresolved block gives
        /// Vector3.zero.
        /// </summary>
        Vector3 TrackCommon.TrackProxy.GetPosition(TrackCommon.BlockIndexer blockIndexer, float bezierTime)
        {
            var block = GetTrackNetworkBlock(blockIndexer);
            if (block != null)
            {
                return block.GetBezier().GetPosition(bezierTime);
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Same as GetPosition but returns the Bezier tangent, with Vector3.zero for an unresolved
        /// block.
        /// </summary>
        Vector3 TrackCommon.TrackProxy.GetTangent(TrackCommon.BlockIndexer blockIndexer, float bezierTime)
        {
            var block = GetTrackNetworkBlock(blockIndexer);
            if (block != null)
            {
                return block.GetBezier().GetTangent(bezierTime);
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Samples the roll angle of the block's spline arc at time 0, the start of the arc, and
        /// returns 0 for an unresolved block.
        /// </summary>
        float TrackCommon.TrackProxy.GetRollAngle(TrackCommon.BlockIndexer blockIndexer)
        {
            var block = GetTrackNetworkBlock(blockIndexer);
            if (block != null)
            {
                return block.SplineArc.GetRollAngle(0.0f);
            }

            return 0.0f;
        }
        #endregion

        #region Streaming
        /// <summary>
        /// Changes the time budget only when streaming is enabled on the current track; otherwise
        /// the value is dropped.
        /// </summary>
        void TrackCommon.TrackProxy.SetStreamingTimeBudget(float budgetInSeconds)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                if (currentTrack.Streaming.Enabled)
                {
                    currentTrack.Streaming.TimeBudgetInSeconds = budgetInSeconds;
                }
            }
        }

        /// <summary>
        /// Starts streaming from the given pose only when the track has streaming enabled;
        /// synchroneStart is passed on unchanged.
        /// </summary>
        void TrackCommon.TrackProxy.TryStartStreaming(Vector3 position, Vector3 forward, bool synchroneStart)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                if (currentTrack.Streaming.Enabled)
                {
                    currentTrack.Streaming.Start(position, forward, synchroneStart);
                }
            }
        }

        /// <summary>
        /// Forces a visibility update on the current track, passing null as the argument.
        /// </summary>
        void TrackCommon.TrackProxy.TryUpdateBlocksVisibility()
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                currentTrack.Visibility.ForceUpdate(null);
            }
        }
        #endregion

        #region Shared with TN
        GameObject TrackCommon.TrackProxy.GetBlockRootMesh(TrackCommon.BlockIndexer blockIndexer)
        {
            var block = GetTrackNetworkBlock(blockIndexer);
            if (block != null)
            {
                return block.RootMesh;
            }

            return null;
        }

        /// <summary>
        /// The box starts at the origin with zero size and grows to enclose the position of each
        /// node in the block spline graph; with no track or no nodes that empty box is returned.
        /// </summary>
        Bounds TrackCommon.TrackProxy.ComputeBounds()
        {
            var bounds = new Bounds();

            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                var nodes = currentTrack.BlockSplineGraph.Nodes;
                for (var i = 0; i < nodes.Count; i++)
                {
                    bounds.Encapsulate(nodes[i].Position);
                }

                return bounds;
            }

            return bounds;
        }

        /// <summary>
        /// No conversion takes place here; the environment object is passed back as it was
        /// received.
        /// </summary>
        ScriptableObject TrackCommon.TrackProxy.ConvertToTrackNetworkEnvironment(ScriptableObject environment)
        {
            return environment;
        }
        #endregion

        #region Race



        /// <summary>
        /// Takes the start time from the spline time of the first chrono marker of the current race
        /// mode. It reports false with time 0 when there is no race mode, no settings, no chrono,
        /// or an empty marker list.
        /// </summary>
        bool TrackCommon.TrackProxy.GetRaceOrTrackStartTime(out float time)
        {
            // Leaves raceMode null when the current game mode is not a RaceMode, so the
            // null-conditional chain below ends in null.
            var raceMode = TryGetCurrentRaceMode(out var gcu3RaceMode) ? gcu3RaceMode : null;
            var markers = raceMode?.RaceModeSettings?.Chrono?.Markers;
            if (markers is { Count: > 0 })
            {
                time = markers[0].SplineTime;
                return true;
            }

            time = 0.0f;
            return false;
        }
        #endregion

        #region Blocs
        bool TrackCommon.TrackProxy.IgnoreMeshTangents => false;
        #endregion

        #region Audio
        bool TrackCommon.TrackProxy.WooshEnabled => false;
        AudioMixerGroup TrackCommon.TrackProxy.WooshMixer => null;
        #endregion

        /// <summary>
        /// Fixed block counts of 12 ahead and 8 behind; they are not read from the track.
        /// </summary>
        void TrackCommon.TrackProxy.GetBlockVisibilityCount(out int front, out int back)
        {
            front = 12;
            back = 8;
        }

        /// <summary>
        /// Reads the longitudinal velocity from the dynamics of the first RacePlayer racer. It
        /// returns false with velocity 0 when there is no race mode, no such racer, or any link in
        /// the vehicle, module or dynamics chain is null.
        /// </summary>
        bool TrackCommon.TrackProxy.GetMainVehicleLongitudinalVelocity(out float velocity)
        {
            if (TryGetCurrentFirstPlayer(out IRacer firstPlayer))
            {
                var dynamics = firstPlayer?.VehicleActor?.DynamicsModule?.Dynamics;
                if (dynamics != null)
                {
                    velocity = dynamics.LongitudinalVelocity;
                    return true;
                }
            }

            velocity = 0;
            return false;
        }

        /// <summary>
        /// Left empty, so reverb presets have no effect here.
        /// </summary>
        void TrackCommon.TrackProxy.SetMainVehicleReverb(AudioReverbPreset reverb)
        {
        }

        /// <summary>
        /// The first RacePlayer racer's vehicle GameObject, or null when there is no race mode, no
        /// such racer or no vehicle actor.
        /// </summary>
        GameObject TrackCommon.TrackProxy.MainVehicle
        {
            get
            {
                return TryGetCurrentFirstPlayer(out IRacer firstPlayer) ? firstPlayer.VehicleActor?.gameObject : null;
            }
        }

        Type TrackCommon.TrackProxy.TrackAnimationTriggerOldType => typeof(TrackNetwork.TrackAnimationTrigger);

        #endregion

        #region Common

        #region Events
        /// <summary>
        /// The deformer event expects a delegate that takes a track and a deform context, so each
        /// Action is wrapped in a proxy that drops both arguments. A remove cannot use -= with the
        /// caller's Action; it has DelegateProxy.Remove find the wrapper instead.
        /// </summary>
        event Action TrackCommon.TrackProxy.StaticPostDeformEvent
        {
            add => TrackNetwork.TrackDeformer.StaticPostDeformEvent +=
                new StaticTrackNetworkDelegateProxy(value).Source;
            remove => TrackNetwork.TrackDeformer.StaticPostDeformEvent =
                DelegateProxy.Remove<TrackNetwork.TrackDeformer.TrackContextDelegate>(
                    TrackNetwork.TrackDeformer.StaticPostDeformEvent, value);
        }

        event Action TrackCommon.TrackProxy.PostDeformBlocksEvent
        {
            add => TrackNetwork.TrackDeformer.PostDeformBlocksEvent +=
                new StaticTrackNetworkDelegateProxy(value).Source;
            remove => TrackNetwork.TrackDeformer.PostDeformBlocksEvent =
                DelegateProxy.Remove<TrackNetwork.TrackDeformer.TrackContextDelegate>(
                TrackNetwork.TrackDeformer.PostDeformBlocksEvent, value);
        }

        /// <summary>
        /// Block events pass a block and a context, and the wrapper forwards only block.Index to
        /// the Action&lt;int&gt;. Removal rewrites the block's backing delegate field directly with
        /// the list that DelegateProxy.Remove returns.
        /// </summary>
        event Action<int> TrackCommon.TrackProxy.BlockPreUninstallEvent
        {
            add => TrackNetwork.Block.PreUninstallEvent += new StaticBlockNetworkDelegateProxy(value).Source;
            remove => TrackNetwork.Block._preUninstallEvent = DelegateProxy.Remove<TrackNetwork.Block.DeformBlockDelegate>(TrackNetwork.Block._preUninstallEvent, value);
        }

        event Action<int> TrackCommon.TrackProxy.BlockPostInstallEvent
        {
            add => TrackNetwork.Block.PostInstallEvent += new StaticBlockNetworkDelegateProxy(value).Source;
            remove => TrackNetwork.Block._postInstallEvent = DelegateProxy.Remove<TrackNetwork.Block.DeformBlockDelegate>(TrackNetwork.Block._postInstallEvent, value);
        }

        event Action<int> TrackCommon.TrackProxy.BlockPostDeformEvent
        {
            add => TrackNetwork.Block.PostDeformEvent += new StaticBlockNetworkDelegateProxy(value).Source;
            remove => TrackNetwork.Block._postDeformEvent = DelegateProxy.Remove<TrackNetwork.Block.DeformBlockDelegate>(TrackNetwork.Block._postDeformEvent, value);
        }

        event Action TrackCommon.TrackProxy.StaticPreDeformEvent
        {
            add => TrackNetwork.TrackDeformer.StaticPreDeformEvent +=
                new StaticTrackNetworkDelegateProxy(value).Source;
            remove => TrackNetwork.TrackDeformer.StaticPreDeformEvent =
                DelegateProxy.Remove<TrackNetwork.TrackDeformer.TrackContextDelegate>(
                    TrackNetwork.TrackDeformer.StaticPreDeformEvent, value);
        }

        /// <summary>
        /// Attaches to the deformer of the track that is current at the time of the call. With no
        /// current track, the handler is not registered. A remove made after the track has changed
        /// works on the new track's deformer.
        /// </summary>
        event Action TrackCommon.TrackProxy.PostDeformEvent
        {
            add
            {
                var currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null)
                {
                    var trackDeformer = currentTrack.Deformer;
                    trackDeformer.PostDeformEvent += new TrackNetworkDelegateProxy(value).Source;
                }
            }
            remove
            {
                var currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null)
                {
                    currentTrack.Deformer.PostDeformEvent = DelegateProxy.Remove<TrackNetwork.TrackDeformer.TrackDelegate>(currentTrack.Deformer.PostDeformEvent, value);
                }
            }
        }

        event Action TrackCommon.TrackProxy.PreDeformEvent
        {
            add
            {
                var currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null)
                {
                    var trackDeformer = currentTrack.Deformer;
                    trackDeformer.PreDeformEvent += new TrackNetworkDelegateProxy(value).Source;
                }
            }
            remove
            {
                var currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null)
                {
                    currentTrack.Deformer.PreDeformEvent = DelegateProxy.Remove<TrackNetwork.TrackDeformer.TrackDelegate>(currentTrack.Deformer.PreDeformEvent, value);
                }
            }
        }

        /// <summary>
        /// The signature already matches Action&lt;bool&gt;, so the handler is forwarded as it is
        /// and the plain -= removes it without any proxy.
        /// </summary>
        event Action<bool> TrackCommon.TrackProxy.EnterTunnelEvent
        {
            add => TrackNetwork.TrackRenderSettingsTrigger.EnterTunnelEvent += value;
            remove => TrackNetwork.TrackRenderSettingsTrigger.EnterTunnelEvent -= value;
        }

        /// <summary>
        /// Subscribes to RestartRace on the race mode that is current at subscription time; if the
        /// current game mode is not a RaceMode, nothing is subscribed.
        /// </summary>
        event Action TrackCommon.TrackProxy.RestartRaceEvent
        {
            add
            {
                if (TryGetCurrentRaceMode(out var raceMode))
                {
                    raceMode.RestartRace += value;
                }
            }
            remove
            {
                // Checks HasInstance before looking up the race mode, so removing a handler while
                // no GameModeManager instance exists does nothing.
                if (GameModeManager.HasInstance && TryGetCurrentRaceMode(out var raceMode))
                {
                    raceMode.RestartRace -= value;
                }
            }
        }

        /// <summary>
        /// Handlers go directly onto the game manager's pause event; with no game manager instance,
        /// add and remove both do nothing.
        /// </summary>
        event Action<bool> TrackCommon.TrackProxy.PauseRaceEvent
        {
            add
            {
                if (IGameManager.Instance != null)
                {
                    IGameManager.Instance.GamePausedEvent += value;
                }
            }
            remove
            {
                if (IGameManager.HasInstance)
                {
                    IGameManager.Instance.GamePausedEvent -= value;
                }
            }
        }

        /// <summary>
        /// Forwards visibility-change handlers as they are to the current track's visibility
        /// component, and skips them when no track is loaded.
        /// </summary>
        event Action<int, bool> TrackCommon.TrackProxy.BlockVisibilityChanged
        {
            add
            {
                var currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    currentTrack.Visibility.VisibilityChanged += value;
                }
            }
            remove
            {
                var currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    currentTrack.Visibility.VisibilityChanged -= value;
                }
            }
        }
        #endregion

        #region Properties
		/// <summary>
		/// True only when a track is loaded and its deformer reports that it has been deformed.
		/// </summary>
		bool TrackCommon.TrackProxy.Deformed
        {
            get
            {
                var currentTrack = TrackNetwork.Track.Current;

                return currentTrack != null && currentTrack.Deformer.Deformed;
            }
        }

        /// <summary>
        /// Falls back to TrackSystem.None when no track is loaded or the track has no profile.
        /// </summary>
        TrackCommon.TrackSystem TrackCommon.TrackProxy.CurrentTrackSystem
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null && currentTrack.Profile != null)
                {

                    return currentTrack.Profile.ActualTrackSystem;
                }

                return TrackCommon.TrackSystem.None;
            }
        }

        bool TrackCommon.TrackProxy.HasCurrentTrack => TrackNetwork.Track.Current != null;

        /// <summary>
        /// The GameObject of the current track, or null when no track is loaded.
        /// </summary>
        public GameObject GameObject
        {
            get
            {
                var currentTrack = TrackNetwork.Track.Current; 
                return currentTrack != null ? currentTrack.GameObject : null;
            }
        }

        /// <summary>
        /// With applied race data this counts only the race's path-ordered blocks; otherwise it
        /// counts every block of the track, and 0 when no track is loaded.
        /// </summary>
        int TrackCommon.TrackProxy.BlockCount
        {
            get
            {
                var currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null)
                {
                    var trackRaces = currentTrack.GetComponent<TrackNetwork.TrackRaces>();
                    if (trackRaces != null && trackRaces.CurrentlyAppliedRaceData != null)
                    {
                        return trackRaces.CurrentlyAppliedRaceData.PathOrderedBlocks.Count;
                    }

                    return currentTrack.Blocks.Count;
                }

                return 0;
            }
        }

        /// <summary>
        /// Reads BlockCount through TrackCommon.CurrentTrack rather than from this proxy directly.
        /// </summary>
        int TrackCommon.TrackProxy.ItemCount => TrackCommon.CurrentTrack.BlockCount;

        /// <summary>
        /// Applied race data decides closure first; otherwise the track's own IsClosed flag is
        /// used, and false when no track is loaded.
        /// </summary>
        bool TrackCommon.TrackProxy.IsClosed
        {
            get
            {
                var currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null)
                {
                    var trackRaces = currentTrack.GetComponent<TrackNetwork.TrackRaces>();
                    if (trackRaces != null && trackRaces.CurrentlyAppliedRaceData != null)
                    {
                        return trackRaces.CurrentlyAppliedRaceData.IsClosed;   
                    }

                    return currentTrack.IsClosed;
                }

                return false;
            }
        }

        /// <summary>
        /// With applied race data this returns the race's IsClosed value; without it, the track's
        /// own IsLooping flag, and false when no track is loaded.
        /// </summary>
        bool TrackCommon.TrackProxy.IsLooping
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;
                if (currentTrack != null)
                {
                    var trackRaces = currentTrack.GetComponent<TrackNetwork.TrackRaces>();
                    if (trackRaces != null && trackRaces.CurrentlyAppliedRaceData != null)
                    {
                        return trackRaces.CurrentlyAppliedRaceData.IsClosed;
                    }

                    return currentTrack.IsLooping;
                }

                return false;
            }
        }

        bool TrackCommon.TrackProxy.IsStreaming
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                return currentTrack != null && currentTrack.Streaming.Active;
            }
        }

        bool TrackCommon.TrackProxy.IsStreamingLoadingOrUnloading
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                return currentTrack != null && currentTrack.Streaming.IsLoadingOrUnloading;
            }
        }

        /// <summary>
        /// With no track loaded the getter reports true and the setter ignores the value.
        /// </summary>
        bool TrackCommon.TrackProxy.VisibilityEnabled
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                return currentTrack == null || currentTrack.Visibility.Enabled;
            }
            set
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    currentTrack.Visibility.Enabled = value;
                }
            }
        }

        /// <summary>
        /// Reads the block index nearest the camera from the track's visibility component; 0 when
        /// no track is loaded.
        /// </summary>
        int TrackCommon.TrackProxy.CameraNearestBlockIndex
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    return currentTrack.Visibility.CameraNearestBlockIndex;
                }

                return 0;
            }
        }

        /// <summary>
        /// False when no track is loaded or the track has no TrackAnimationManager; the setter
        /// likewise does nothing in those cases.
        /// </summary>
        bool TrackCommon.TrackProxy.EnableLastRoundAboutSignAnimations
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    var animationManager = currentTrack.GetComponent<TrackNetwork.TrackAnimationManager>();

                    return animationManager != null && animationManager.EnableLastRoundAboutSignAnimations;
                }

                return false;
            }
            set
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    var animationManager = currentTrack.GetComponent<TrackNetwork.TrackAnimationManager>();
                    if (animationManager != null)
                    {
                        animationManager.EnableLastRoundAboutSignAnimations = value;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Mirrors EnableLastRoundAboutSignAnimations for the first roundabout sign: false without
        /// a track or animation manager, and the setter does nothing in those cases.
        /// </summary>
        bool TrackCommon.TrackProxy.EnableFirstRoundAboutSignAnimations
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    var animationManager = currentTrack.GetComponent<TrackNetwork.TrackAnimationManager>();

                    return animationManager != null && animationManager.EnableFirstRoundAboutSignAnimations;
                }

                return false;
            }
            set
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    var animationManager = currentTrack.GetComponent<TrackNetwork.TrackAnimationManager>();
                    if (animationManager != null)
                    {
                        animationManager.EnableFirstRoundAboutSignAnimations = value;
                    }
                    return;
                }
            }
        }

        TrackCommon.Track.ITrackEnvironment TrackCommon.TrackProxy.SubEnvironment
        {
            get
            {
                TrackNetwork.Track currentTrack = TrackNetwork.Track.Current;

                if (currentTrack != null)
                {
                    return currentTrack.SubEnvironment;
                }

                return null;
            }
        }

        /// <summary>
        /// Always reports Play, whatever mode is running.
        /// </summary>
        TrackCommon.TrackRaceModeStatus TrackCommon.TrackProxy.RaceModeStatus => TrackCommon.TrackRaceModeStatus.Play;

        #endregion

        #region Configuration
        /// <summary>
        /// Fills both lists in step, so index i of raceForwards holds the forward vector of
        /// cameras[i]. It uses every active camera-manager frame; with none, it falls back to the
        /// single camera from GetMainCamera. The caller's lists are cleared first, so any earlier
        /// contents are lost.
        /// </summary>
        void TrackCommon.TrackProxy.GetActiveCameras(List<UnityEngine.Camera> cameras, List<Vector3> raceForwards)
        {
            cameras.Clear();
            raceForwards.Clear();
            
            GetActiveFrames(ref _cachedActiveFrames);

            if (_cachedActiveFrames.Count > 0)
            {
                for (int i = 0, count = _cachedActiveFrames.Count; i < count; i++)
                {
                    var mainCamera = _cachedActiveFrames[i].Camera;
                    cameras.Add(mainCamera);
                    raceForwards.Add(mainCamera.transform.forward);
                }
            }
            else
            {
                // Both lists were cleared at the top and nothing was added on this branch, so the
                // fallback camera is the only entry.
                if (cameras.Count == 0)
                {
                    // If GetMainCamera also finds nothing, both lists stay empty.
                    var mainCamera = GetMainCamera();
                    if (mainCamera != null)
                    {
                        cameras.Add(mainCamera);
                        raceForwards.Add(mainCamera.transform.forward);
                    }
                }
            }
        }

        /// <summary>
        /// Fixed lightmap size, not read from the track.
        /// </summary>
        int TrackCommon.TrackProxy.GetLightmapSize() {
            return 2048;
        }
        
        RuntimeLightmapSettings TrackCommon.TrackProxy.RuntimeLightmapSettings => null;

        /// <summary>
        /// Picks the camera in this order: the first active camera-manager frame, then the
        /// manager's main frame, then Camera.main when no CameraManager instance exists. The
        /// manager branch can return null if there is no main frame, and in that case Camera.main
        /// is not tried.
        /// </summary>
        private UnityEngine.Camera GetMainCamera()
        {
            GetActiveFrames(ref _cachedActiveFrames);
            if (_cachedActiveFrames.Count > 0)
            {
                return _cachedActiveFrames[0].Camera;
            }

            if (CameraManager.HasInstance)
            {
                return CameraManager.Instance.GetMainFrame()?.Camera;
            }

            return UnityEngine.Camera.main;
        }

        /// <summary>
        /// Clears the shared list before filling it, so without a CameraManager instance the caller
        /// sees an empty list rather than stale frames.
        /// </summary>
        private void GetActiveFrames(ref List<CameraManagerFrame> cachedActiveFrames)
        {
            cachedActiveFrames.Clear();

            if (!CameraManager.HasInstance)
            {
                return;
            }

            CameraManager.Instance.TryGetActiveFrames(ref cachedActiveFrames);
        }

        /// <summary>
        /// Reports success without changing the material.
        /// </summary>
        bool TrackCommon.TrackProxy.SetRuntimeLightmapSkyColor(UnityEngine.Material createLightmapMaterial)
        {
            return true;
        }

        /// <summary>
        /// Plain MonoBehaviour type returned as the render-settings component type.
        /// </summary>
        Type TrackCommon.TrackProxy.RenderSettingsComponentType => typeof(MonoBehaviour);

        void TrackCommon.TrackProxy.SetRenderSettingsSkydomeRotationY(float rotationY) { }

        UnityEngine.Camera TrackCommon.TrackProxy.CameraMain => GetMainCamera();
        void TrackCommon.TrackProxy.SetRenderSettingsSkyColor(Color downSkyColor, Color upSkyColor, float specularFade) {}

        /// <summary>
        /// Leaves both colors untouched and reports false, so there is no sky color for the caller
        /// to use.
        /// </summary>
        bool TrackCommon.TrackProxy.GetRenderSettingsSkyColor(ref Color downSkyColor, ref Color upSkyColor)
        {
            return false;
        }

        /// <summary>
        /// Left empty; the callback is never invoked.
        /// </summary>
        void TrackCommon.TrackProxy.TryDeserializeStreamingAssets(string folder, string fileName, Action<byte[], bool> callback) {}

        #endregion

        #region Billboard
        /// <summary>
        /// The billboard getters below all return false and leave the ref value as the caller
        /// passed it.
        /// </summary>
        bool TrackCommon.TrackProxy.GetBillboardSortResolutionInMeter(ref float value)
        {
            return false;
        }

        bool TrackCommon.TrackProxy.GetBillboardSortThreshold(ref float value)
        {
            return false;
        }

        bool TrackCommon.TrackProxy.GetBillboardVisibilityCullingInDirectMode(ref bool value)
        {
            return false;
        }
        #endregion

        #region Blocs
        /// <summary>
        /// Returns false and leaves value unchanged, like the billboard getters.
        /// </summary>
        bool TrackCommon.TrackProxy.GetTrackBlockMaxCost(ref int value)
        {
            return false;
        }
        #endregion

        #region Compilation
        /// <summary>
        /// Returns the given object unchanged.
        /// </summary>
        GameObject TrackCommon.TrackProxy.GetCompiledObject(GameObject gameObject)
        {
            return gameObject;
        }

        #endregion

        #endregion

        #region Internal Mono

        /// <summary>
        /// MonoBehaviour that holds IAsyncRef entries and empties its list when its GameObject is
        /// destroyed.
        /// </summary>
        protected internal class AsyncRefList : MonoBehaviour
        {
            public List<IAsyncRef> References = new List<IAsyncRef>();
            
            public void OnDestroy()
            {
                References.Clear();
            }
        }

        #endregion

        #region PrivateMethods

        /// <summary>
        /// Dispatches on the indexer's Indexing mode, whose numeric value must be a valid slot of
        /// IndexingMethods (0 to 2).
        /// </summary>
        private TrackNetwork.Block GetTrackNetworkBlock(TrackCommon.BlockIndexer blockIndexer)
        {
            return IndexingMethods[(int)blockIndexer.Indexing](blockIndexer.Index);
        }

        /// <summary>
        /// Linear search through the current track's blocks that returns the first block with a
        /// matching UniqueId, or null when none matches or no track is loaded.
        /// </summary>
        private static TrackNetwork.Block GetTrackNetworkBlockByUniqueId(int uniqueId)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                var blocks = currentTrack.Blocks;
                
                for (var i = 0; i < blocks.Count; i++)
                {
                    if (blocks[i].UniqueId == uniqueId)
                    {
                        return blocks[i];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the block at that position in the full block list, or null when the index is at
        /// or past the end or no track is loaded.
        /// </summary>
        private static TrackNetwork.Block GetTrackNetworkBlockByGlobalIndex(int index)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                var blocks = currentTrack.Blocks;

                if (index < blocks.Count)
                {
                    return blocks[index];
                }
            }

            return null;
        }
        
        /// <summary>
        /// With applied race data the index counts along the race's path-ordered blocks; without
        /// it, the lookup falls back to the full block list through
        /// GetTrackNetworkBlockByGlobalIndex.
        /// </summary>
        private static TrackNetwork.Block GetTrackNetworkBlockByUsedPathIndex(int index)
        {
            var currentTrack = TrackNetwork.Track.Current;
            if (currentTrack != null)
            {
                var trackRaces = currentTrack.GetComponent<TrackNetwork.TrackRaces>();
                if (trackRaces != null && trackRaces.CurrentlyAppliedRaceData != null)
                {
                    return trackRaces.CurrentlyAppliedRaceData.PathOrderedBlocks[index];   
                }

                return GetTrackNetworkBlockByGlobalIndex(index);
            }

            return null;
        }

        /// <summary>
        /// Succeeds only when the current game mode is a RaceMode; any other mode or a null mode
        /// gives false with a null out value.
        /// </summary>
        private bool TryGetCurrentRaceMode(out RaceMode currentRaceMode)
        {
            currentRaceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
            return currentRaceMode != null;
        }

        /// <summary>
        /// Asks the race mode's racer module for its first racer of type RacePlayer; false when
        /// there is no race mode or no such racer.
        /// </summary>
        private bool TryGetCurrentFirstPlayer(out IRacer firstPlayer)
        {
            if (TryGetCurrentRaceMode(out var currentRaceMode))
            {
                firstPlayer = currentRaceMode.RacersManagementModule.GetFirstRacer(VehicleActor.ActorType.RacePlayer);
            }
            else
            {
                firstPlayer = null;
            }

            return firstPlayer != null;
        }

        #endregion

        #region Inner Types
        /// <summary>
        /// Lets DelegateProxy.Remove read from any wrapper both the delegate it registered and the
        /// caller's handler it wraps.
        /// </summary>
        public interface IDelegateProxy
        {
            Delegate SourceDelegate { get; }

            Delegate Target { get; }
        }

        /// <summary>
        /// Base class for the wrappers that adapt Action handlers to TrackNetwork delegate types.
        /// </summary>
        public abstract class DelegateProxy : IDelegateProxy
        {
            /// <summary>
            /// Finds the wrapper whose Target equals child and removes that wrapper's
            /// SourceDelegate from parent. Delegate equality compares target and method, so a new
            /// Source delegate built from the same proxy instance still matches the registered one.
            /// Only the first matching wrapper is removed: an Action added twice needs two removes.
            /// With a null parent, default(T) is returned; with no match, parent is returned
            /// unchanged.
            /// </summary>
            public static T Remove<T>(Delegate parent, Delegate child)
                where T : class
            {
                if (parent == null)
                {
                    return default(T);
                }

                // Get the invocation list
                var list = new List<Delegate>();
                // Entries not created by a proxy fail the IDelegateProxy check below and are
                // skipped.
                Drasario.Common.ReflectionTools.GetDelegates(parent, list);

                foreach (var del in list)
                {
                    if (del.Target is IDelegateProxy proxy && proxy.Target == child)
                    {
                        return Delegate.Remove(parent, proxy.SourceDelegate) as T;
                    }
                }

                return parent as T;
            }

            public abstract Delegate SourceDelegate { get; }

            public abstract Delegate Target { get; }
        }

        /// <summary>
        /// Adapts an Action to the deformer's per-track TrackDelegate; the track argument is
        /// ignored.
        /// </summary>
        public class TrackNetworkDelegateProxy : DelegateProxy
        {
            private Action _target;

            public TrackNetworkDelegateProxy(Action target)
            {
                this._target = target;
            }

            public override Delegate SourceDelegate => Source;

            public override Delegate Target => _target;

            /// <summary>
            /// Each read builds a new delegate bound to this instance's Invoke; registration and
            /// DelegateProxy.Remove both rely on this value equality.
            /// </summary>
            public TrackNetwork.TrackDeformer.TrackDelegate Source => Invoke;

            private void Invoke(TrackNetwork.Track currentTrack)
            {
                _target();
            }
        }

        /// <summary>
        /// Adapts an Action to TrackContextDelegate for the static deformer events; both the track
        /// and the context are dropped.
        /// </summary>
        public class StaticTrackNetworkDelegateProxy : DelegateProxy
        {
            private Action _target;

            public StaticTrackNetworkDelegateProxy(Action target)
            {
                this._target = target;
            }

            public override Delegate SourceDelegate => Source;

            public override Delegate Target => _target;

            public TrackNetwork.TrackDeformer.TrackContextDelegate Source => Invoke;

            private void Invoke(TrackNetwork.Track currentTrack, TrackNetwork.DeformContext context)
            {
                _target();
            }
        }

        /// <summary>
        /// Adapts an Action&lt;int&gt; to the block events and passes only the block's Index,
        /// dropping the deform context.
        /// </summary>
        public class StaticBlockNetworkDelegateProxy : DelegateProxy
        {
            private Action<int> _target;

            public StaticBlockNetworkDelegateProxy(Action<int> target)
            {
                this._target = target;
            }

            public override Delegate SourceDelegate => Source;

            public override Delegate Target => _target;

            public TrackNetwork.Block.DeformBlockDelegate Source => Invoke;

            private void Invoke(TrackNetwork.Block block, TrackNetwork.DeformContext context)
            {
                _target(block.Index);
            }
        }
        #endregion
    }
}
