/*
 * Stores the tuning an AI vehicle uses to follow its path and turns it into Unity Entities blob
 * assets, one blob type per tuning group. VehicleAiPathFollowingSettingsData bundles five groups
 * (driving, steering target, steering angle computation, controls and grip safety), and each field
 * starts as a fresh instance. VehicleAiPathFollowingSettings adds an id and a display name and
 * implements IBlobifiableWithInfo explicitly for six blob types. Because of that, a caller reaches
 * a given BuildBlob or GetBlobifiableInfo only through that interface type. Each BuildBlob
 * constructs its root on the supplied builder before copying values in, and each
 * GetBlobifiableInfo pairs its blob type with the same id.
 */
using System;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;
using Drasario.DOTS;
using Drasario.Ai.DOTS;
using Drasario.Core;

namespace Drasario.Racing.Catalogs.Ai
{
  /// <summary>
  /// The getters return the held group instances themselves, not copies, so the blob builders below
  /// read whatever the groups hold at build time.
  /// </summary>
  [Serializable]
  public class VehicleAiPathFollowingSettingsData
  {
    [DtdSerializeField]
    private VehicleAiDrivingSettingsData _drivingSettingsData = new VehicleAiDrivingSettingsData();

    [DtdSerializeField]
    private VehicleAiSteeringTargetSettingsData _steeringTargetData = new VehicleAiSteeringTargetSettingsData();

    [DtdSerializeField]
    private VehicleAiSteeringAngleComputationSettingsData _steeringComputationData = new VehicleAiSteeringAngleComputationSettingsData();

    [DtdSerializeField]
    private VehicleAiControlsSettingsData _controlsData = new VehicleAiControlsSettingsData();

    [DtdSerializeField]
    private VehicleAiGripSafetySettingsData _gripSafetyData = new VehicleAiGripSafetySettingsData();

    public VehicleAiDrivingSettingsData DrivingSettingsData => _drivingSettingsData;
    public VehicleAiSteeringTargetSettingsData SteeringTargetData => _steeringTargetData;
    public VehicleAiSteeringAngleComputationSettingsData SteeringComputationData => _steeringComputationData;
    public VehicleAiControlsSettingsData ControlsData => _controlsData;
    public VehicleAiGripSafetySettingsData GripSafetyData => _gripSafetyData;
  }
  
  [Serializable]
  public class VehicleAiPathFollowingSettings : IUnique, IBlobifiableWithInfo<DrivingSettingsBlob>, IBlobifiableWithInfo<SteeringTargetSettingsBlob>,
                                            IBlobifiableWithInfo<SteeringAngleComputationSettingsBlob>, IBlobifiableWithInfo<ControlsSettingsBlob>,
                                            IBlobifiableWithInfo<GripSafetySettingsBlob>, IBlobifiableWithInfo<AnimationCurveBlob>
  {
    /// <summary>
    /// Starts as UniqueId.NeedsRegistration. Cast to int, this id is the key of all six blob infos,
    /// which then differ only by blob type, with 0 as the second argument every time.
    /// </summary>
    [DtdSerializeField]
    private UniqueId _uniqueId = UniqueId.NeedsRegistration;

    [DtdSerializeField]
    private string _name = "Path following Settings";

    [DtdSerializeField]
    private VehicleAiPathFollowingSettingsData _data = new VehicleAiPathFollowingSettingsData();
    
    public UniqueId UniqueId => _uniqueId;
    public string Name => _name;
    public VehicleAiPathFollowingSettingsData Data => _data;

    /// <summary>
    /// Gives the name followed by the id in brackets; the default name yields "Path following
    /// Settings[" plus the id text plus "]".
    /// </summary>
    public override string ToString()
    {
      return _name + "[" + UniqueId.ToString() + "]";
    }

    /// <summary>
    /// ConstructRoot must run first: it returns a reference into the builder's memory, and writing
    /// through that ref local is what places the values in the blob. The curve from the same group
    /// is not copied here; it goes into the separate AnimationCurveBlob.
    /// </summary>
    void IBlobifiableWithInfo<SteeringTargetSettingsBlob>.BuildBlob(ref BlobBuilder blobBuilder)
    {
      ref SteeringTargetSettingsBlob root = ref blobBuilder.ConstructRoot<SteeringTargetSettingsBlob>();
      root.distanceInterval              = Data.SteeringTargetData.TargetDistanceInterval;
      root.curvatureLerpRatio            = Data.SteeringTargetData.CurvatureRadiusLerpRatio;
      root.velocityRange                 = Data.SteeringTargetData.TargetDistanceVelocityRange;
    }

    BlobifiableInfo IBlobifiableWithInfo<SteeringTargetSettingsBlob>.GetBlobifiableInfo()
    {
      return BlobifiableInfo.CreateBlobifiableInfo<SteeringTargetSettingsBlob>((int)_uniqueId, 0);
    }
    
    /// <summary>
    /// The three driving data values are copied whole, alongside the four scalar settings, so the
    /// blob mirrors the entire driving group.
    /// </summary>
    void IBlobifiableWithInfo<DrivingSettingsBlob>.BuildBlob(ref BlobBuilder blobBuilder)
    {
      ref DrivingSettingsBlob root = ref blobBuilder.ConstructRoot<DrivingSettingsBlob>();
      root.maxSlowVelocity         = Data.DrivingSettingsData.MaxSlowVelocity;
      root.counterSteeringControlRatio = Data.DrivingSettingsData.CounterSteeringControlRatio;
      root.steeringSlipAngleOffsetRatio = Data.DrivingSettingsData.SteeringSlipAngleOffsetRatio;
      root.maxPathLateralDeviationChangeSpeed = Data.DrivingSettingsData.MaxPathLateralDeviationChangeSpeed;
      root.brakingZoneDrivingData  = Data.DrivingSettingsData.BrakingZoneDrivingData;
      root.curveDrivingData        = Data.DrivingSettingsData.CurveDrivingData;
      root.defaultDrivingData      = Data.DrivingSettingsData.DefaultDrivingData;
    }

    BlobifiableInfo IBlobifiableWithInfo<DrivingSettingsBlob>.GetBlobifiableInfo()
    {
      return BlobifiableInfo.CreateBlobifiableInfo<DrivingSettingsBlob>((int)_uniqueId, 0);
    }
    
    /// <summary>
    /// Every steering angle computation setting is copied, including the UseSteeringPid flag, so
    /// switching the PID off also travels through the blob.
    /// </summary>
    void IBlobifiableWithInfo<SteeringAngleComputationSettingsBlob>.BuildBlob(ref BlobBuilder blobBuilder)
    {
      ref SteeringAngleComputationSettingsBlob root = ref blobBuilder.ConstructRoot<SteeringAngleComputationSettingsBlob>();
      root.maxAngleForStraightLine = Data.SteeringComputationData.MaxAngleForStraightLine;
      root.maxSignCoefForStraightLine = Data.SteeringComputationData.MaxSignCoefForStraightLine;
      root.pseudoStraightLineAngleReductionRatioRange = Data.SteeringComputationData.PseudoStraightLineAngleReductionRatioRange;
      root.straightLineSteeringAngleThreshold = Data.SteeringComputationData.StraightLineSteeringAngleThreshold;
      root.minAbsPidOutputToUse = Data.SteeringComputationData.MinAbsPidOutputToUse;
      root.steeringPidOutputToAngleRatio = Data.SteeringComputationData.SteeringPidOutputToAngleRatio;
      root.useSteeringPid = Data.SteeringComputationData.UseSteeringPid;
    }

    BlobifiableInfo IBlobifiableWithInfo<SteeringAngleComputationSettingsBlob>.GetBlobifiableInfo()
    {
      return BlobifiableInfo.CreateBlobifiableInfo<SteeringAngleComputationSettingsBlob>((int)_uniqueId, 0);
    }
    
    /// <summary>
    /// The controls group contributes a single value, the reaction time.
    /// </summary>
    void IBlobifiableWithInfo<ControlsSettingsBlob>.BuildBlob(ref BlobBuilder blobBuilder)
    {
      ref ControlsSettingsBlob root = ref blobBuilder.ConstructRoot<ControlsSettingsBlob>();
      root.reactionTime = Data.ControlsData.ReactionTime;
    }

    BlobifiableInfo IBlobifiableWithInfo<ControlsSettingsBlob>.GetBlobifiableInfo()
    {
      return BlobifiableInfo.CreateBlobifiableInfo<ControlsSettingsBlob>((int)_uniqueId, 0);
    }

    /// <summary>
    /// The disable flag is stored next to the grip safety data rather than replacing it, so the
    /// blob keeps both.
    /// </summary>
    void IBlobifiableWithInfo<GripSafetySettingsBlob>.BuildBlob(ref BlobBuilder blobBuilder)
    {
      ref GripSafetySettingsBlob root = ref blobBuilder.ConstructRoot<GripSafetySettingsBlob>();
      root.disableGripSafety = Data.GripSafetyData.DisableGripSafety;
      root.gripSafetyData = Data.GripSafetyData.GripSafetyData;
    }

    BlobifiableInfo IBlobifiableWithInfo<GripSafetySettingsBlob>.GetBlobifiableInfo()
    {
      return BlobifiableInfo.CreateBlobifiableInfo<GripSafetySettingsBlob>((int)_uniqueId, 0);
    }

    /// <summary>
    /// The steering target curve is filled by CurveConversion.FillAnimationCurveBlob, which
    /// receives the builder together with the freshly constructed root.
    /// </summary>
    void IBlobifiableWithInfo<AnimationCurveBlob>.BuildBlob(ref BlobBuilder blobBuilder)
    {
      ref var root = ref blobBuilder.ConstructRoot<AnimationCurveBlob>();
      CurveConversion.FillAnimationCurveBlob(Data.SteeringTargetData.TargetDistanceCoefFromCurvatureRadiusCurve, ref blobBuilder, ref root);
    }

    BlobifiableInfo IBlobifiableWithInfo<AnimationCurveBlob>.GetBlobifiableInfo()
    {
      return BlobifiableInfo.CreateBlobifiableInfo<AnimationCurveBlob>((int)_uniqueId, 0);
    }
  }
}
