/*
 * Holds one AI entity's finite-state-machine data as a single ECS component. It carries the run
 * status, the current, target and start state ids, and the target's utility score. It also holds
 * per-entity driving values, raw pointers to heatmap and overtaking data, and blob references to
 * the transitions and the per-state settings. FsmStateDelegate receives a pointer to this struct,
 * so a state function reads and writes these fields in place.
 */
using System;
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Run status of the state machine, stored as a byte. A new component is zero-initialised, so
    /// it starts as NotRunning.
    /// </summary>
    public enum AiFsmStatus : byte
    {
        NotRunning = 0,
        WaitingToStart,
        Running,
        WaitingToStop,
        WaitingToRestart,
        Paused
    }

    /// <summary>
    /// State kinds with explicit byte values. The values jump from 2 to 10 to 50, so they cannot
    /// serve as contiguous array indices.
    /// </summary>
    public enum AiFsmStates : byte
    {
        None = 0,
        Normal = 1,
        Overtaking = 2,
        GridStart = 10,
        Assistance = 50
    }

    public struct AiFsmState : IComponentData, IQueryTypeParameter
    {
        public AiFsmStatus CurrentStatus;
        public AiFsmStateId CurrentStateId;
        public AiFsmStateId TargetStateId;
        public float TargetUtilityScore;
        public AiFsmStateId StartStateId;
        public AiAssistanceRatiosMultipliers AssistanceRatioMultipliers;
        public PathLateralDeviationTarget PathLateralDeviationTarget;
        public MaxPathLateralDeviationChangeSpeedCoef MaxPathLateralDeviationChangeSpeedCoef;
        public LateralDeviationComputionStrategyContainer LateralDeviationStrategyContainer;
        /// <summary>
        /// The address is kept as an IntPtr. The attribute lets Unity's job safety checks accept an
        /// unmanaged pointer field inside a component that jobs read.
        /// </summary>
        [NativeDisableUnsafePtrRestriction] public IntPtr HeatmapAttractionElementMap;
        public float RaceElapsedTime;
        public float DeltaTime;
        public Entity Owner;

        /// <summary>
        /// Fields of the entity's own component types, held here so a state function reaches them
        /// through the one AiFsmState pointer.
        /// </summary>
        public PathLateralDeviation PathLateralDeviation;
        public AiAssistedPlayerInputs AiAssistedPlayerInputs;
        public AiInputsPriority AiInputsPriority;
        public TrackCurvatureRadius TrackCurvatureRadius;
        public AiBound AiBound;

        // Overtaking
        [NativeDisableUnsafePtrRestriction] public IntPtr OvertakingCandidateDataPtr;
        [NativeDisableUnsafePtrRestriction] public IntPtr OvertakingTargetDataPtr;

        // Assistance
        public float OpponentSteeringAssistanceFadeOutStartTime;

        // Blobs
        public BlobAssetReference<AiFsmTransitionsBlob> TransitionsBlobAssetReference;
        /// <summary>
        /// One settings blob per state kind. Blob assets are immutable once built, so a settings
        /// change means building a new blob and pointing these references at it.
        /// </summary>
        public BlobAssetReference<NormalStateSettingsBlob> NormalSettingsBlobAssetReference;
        public BlobAssetReference<AssistanceStateSettingsBlob> AssistanceBlobAssetReference;
        public BlobAssetReference<OvertakingStateSettingsBlob> OvertakingBlobAssetReference;
        public BlobAssetReference<GridStartStateSettingsBlob> GridStartBlobAssetReference;
    }
}
