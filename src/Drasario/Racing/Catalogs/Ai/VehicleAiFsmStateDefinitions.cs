/*
 * Authoring data for a vehicle AI finite state machine, stored through DtdSerializeField, plus the
 * code that turns each state's settings into a Unity Entities blob. A VehicleAiStateSettings entry
 * pairs a unique id and a name with one IVehicleAiStateSettingsData subclass. Its blob methods
 * pass that id to the data object, which uses it as the blob id with sub id 0. Each subclass's
 * BuildBlob constructs its own blob root, fills the common part (fixed FSM id and active-state
 * utility bonus), then copies its own fields. VehicleAiFsmStructureSettings lists state
 * definitions that reference state settings by id, and VehicleAiFsmSettingsContainer holds both
 * lists.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Racing.Ai.DOTS;
using Drasario.Serialization;
using JetBrains.Annotations;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
    /// <summary>
    /// Holds two input values and the multiplier paired with each. By default, value 0 pairs with
    /// multiplier 0 and value 10 with multiplier 1. There are no setters, so the four floats are
    /// filled only by serialization or by these initializers.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class AssistanceMultiplierRangeData
    {
        public float ValueForMinMultiplier => _valueForMinMultiplier;
        public float ValueForMaxMultiplier => _valueForMaxMultiplier;
        public float MinMultiplier => _minMultiplier;
        public float MaxMultiplier => _maxMultiplier;

        [DtdSerializeField]
        private float _valueForMinMultiplier;
        [DtdSerializeField]
        private float _valueForMaxMultiplier = 10f;
        [DtdSerializeField]
        private float _minMultiplier;
        [DtdSerializeField]
        private float _maxMultiplier = 1f;
    }

    /// <summary>
    /// Settings for the assistance state: three multipliers for the throttle, braking and steering
    /// assistance ratios, and four multiplier ranges for steering. Each range field starts as its
    /// own default instance, so BuildBlob has a range to convert even when none was authored.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class AssistanceStateSettingsData : IVehicleAiStateSettingsData
    {
        public float ThrottleAssistanceRatioMultiplier => _throttleAssistanceRatioMultiplier;
        public float BrakingAssistanceRatioMultiplier => _brakingAssistanceRatioMultiplier;
        public float SteeringAssistanceRatioMultiplier => _steeringAssistanceRatioMultiplier;
        public AssistanceMultiplierRangeData CurvatureRadiusSteeringMultiplierRange => _curvatureRadiusSteeringMultiplierRange;
        public AssistanceMultiplierRangeData TimeToCollisionSteeringMultiplierRange => _timeToCollisionSteeringMultiplierRange;
        public AssistanceMultiplierRangeData NoseToTailSteeringMultiplierRange => _noseToTailSteeringMultiplierRange;
        public AssistanceMultiplierRangeData OpponentSteeringAssistanceFadeOutMultiplierRange => _opponentSteeringAssistanceFadeOutMultiplierRange;
        
        /// <summary>
        /// Nothing here clamps these multipliers to the range the tooltips give. Each one is copied
        /// into the blob exactly as authored, defaulting to 1.
        /// </summary>
        [Tooltip("The multiplier [0;1] to apply to the throttle assistance ratio.")]
        [DtdSerializeField]
        private float                            _throttleAssistanceRatioMultiplier = 1f;
        [Tooltip("The multiplier [0;1] to apply to the braking assistance ratio.")]
        [DtdSerializeField]
        private float                            _brakingAssistanceRatioMultiplier = 1f;
        [Tooltip("The multiplier [0;1] to apply to the steering assistance ratio.")]
        [DtdSerializeField]
        private float                            _steeringAssistanceRatioMultiplier = 1f;
        [Tooltip("The curvature radius steering assistance multiplier range.")]
        [DtdSerializeField]
        private AssistanceMultiplierRangeData    _curvatureRadiusSteeringMultiplierRange = new AssistanceMultiplierRangeData();
        [Tooltip("The time to collision steering assistance  multiplier range.")]
        [DtdSerializeField]
        private AssistanceMultiplierRangeData    _timeToCollisionSteeringMultiplierRange = new AssistanceMultiplierRangeData();
        [Tooltip("The nose to tail steering assistance multiplier range.")]
        [DtdSerializeField]
        private AssistanceMultiplierRangeData    _noseToTailSteeringMultiplierRange = new AssistanceMultiplierRangeData();
        [Tooltip("The time multiplier range for the time it takes to come back to a normal steering assistance " +
                 "after being affected by the opponent steering modifier.")]
        [DtdSerializeField]
        private AssistanceMultiplierRangeData    _opponentSteeringAssistanceFadeOutMultiplierRange = new AssistanceMultiplierRangeData();
        
        /// <summary>
        /// FSM id 50 must stay distinct from the other state kinds (1, 2, 10), since
        /// GetCommonStateSettingsData packs it into every state blob.
        /// </summary>
        public override byte GetPseudoStateFsmId()
        {
            return 50;
        }

        public override BlobifiableInfo GetBlobifiableInfo(UniqueId stateId)
        {
            // Variant 0 with the state id: one blob per state settings entry, keyed by the owning
            // VehicleAiStateSettings id, not by this object.
            return BlobifiableInfo.CreateBlobifiableInfo<AssistanceStateSettingsBlob>(
                id: (int)stateId,
                subId: 0);
        }

        /// <summary>
        /// ConstructRoot makes the assistance blob the root of this builder, so the builder is
        /// expected to be fresh for this state. The common data goes in first, the three ratio
        /// multipliers are copied unchanged, and each authored range is converted into the runtime
        /// AssistanceMultiplierRange struct.
        /// </summary>
        public override void BuildBlob(ref BlobBuilder blobBuilder, UniqueId stateId)
        {
            ref AssistanceStateSettingsBlob assistanceStateSettingsBlob = ref blobBuilder.ConstructRoot<AssistanceStateSettingsBlob>();
            assistanceStateSettingsBlob.commonStateSettingsData = GetCommonStateSettingsData(stateId);
            assistanceStateSettingsBlob.ThrottleAssistanceRatioMultiplier = ThrottleAssistanceRatioMultiplier;
            assistanceStateSettingsBlob.BrakingAssistanceRatioMultiplier = BrakingAssistanceRatioMultiplier;
            assistanceStateSettingsBlob.SteeringAssistanceRatioMultiplier = SteeringAssistanceRatioMultiplier;
            assistanceStateSettingsBlob.CurvatureRadiusSteeringMultiplierRange = CreateAssistanceMultiplierRange(CurvatureRadiusSteeringMultiplierRange);
            assistanceStateSettingsBlob.NoseToTailSteeringMultiplierRange = CreateAssistanceMultiplierRange(NoseToTailSteeringMultiplierRange);
            assistanceStateSettingsBlob.TimeToCollisionSteeringMultiplierRange = CreateAssistanceMultiplierRange(TimeToCollisionSteeringMultiplierRange);
            assistanceStateSettingsBlob.OpponentSteeringAssistanceFadeOutMultiplierRange = CreateAssistanceMultiplierRange(OpponentSteeringAssistanceFadeOutMultiplierRange);
        }

        /// <summary>
        /// The generic argument is the same blob type named in GetBlobifiableInfo and constructed
        /// in BuildBlob. Every subclass keeps these three in step for its own blob struct.
        /// </summary>
        public override IBlobifiable CreateBlobifiable(UniqueId stateId)
        {
            return new AiStateSettingsBlobifiable<AssistanceStateSettingsBlob>(stateId, this);
        }

        /// <summary>
        /// Copies each field one-to-one into the runtime struct, so the authored and blob ranges
        /// keep the same meaning.
        /// </summary>
        private static AssistanceMultiplierRange CreateAssistanceMultiplierRange(AssistanceMultiplierRangeData assistanceMultiplierRangeData)
        {
            return new AssistanceMultiplierRange
            {
                ValueForMinMultiplier = assistanceMultiplierRangeData.ValueForMinMultiplier,
                ValueForMaxMultiplier = assistanceMultiplierRangeData.ValueForMaxMultiplier,
                MinMultiplier = assistanceMultiplierRangeData.MinMultiplier,
                MaxMultiplier = assistanceMultiplierRangeData.MaxMultiplier,
            };
        }
    }
    
    /// <summary>
    /// Settings for the grid start state. They default to a maximum state duration of 3, a lateral
    /// deviation target change speed coefficient of 0, and an attraction lane coefficient of 0.8.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class GridStartStateSettingsData : IVehicleAiStateSettingsData
    {
        public float MaxStateDuration => _maxStateDuration;
        public float LateralDeviationTargetChangeSpeedCoef => _lateralDeviationTargetChangeSpeedCoef;
        public float AttractionLaneAttractionCoef => _attractionLaneAttractionCoef;
        [DtdSerializeField]
        private float _maxStateDuration = 3f;
        [DtdSerializeField]
        private float _lateralDeviationTargetChangeSpeedCoef;
        [DtdSerializeField]
        private float _attractionLaneAttractionCoef = 0.8f;
        
        /// <summary>
        /// Fixed FSM id 10 for the grid start state.
        /// </summary>
        public override byte GetPseudoStateFsmId()
        {
            return 10;
        }

        public override BlobifiableInfo GetBlobifiableInfo(UniqueId stateId)
        {
            return BlobifiableInfo.CreateBlobifiableInfo<GridStartStateSettingsBlob>(
                id: (int)stateId,
                subId: 0);
        }

        /// <summary>
        /// Copies the three authored floats into the lowercase blob fields after the common data.
        /// The assignment order does not matter, because each value goes to its own field.
        /// </summary>
        public override void BuildBlob(ref BlobBuilder blobBuilder, UniqueId stateId)
        {
            ref GridStartStateSettingsBlob gridStartStateSettingsBlob = ref blobBuilder.ConstructRoot<GridStartStateSettingsBlob>();
            gridStartStateSettingsBlob.commonStateSettingsData = GetCommonStateSettingsData(stateId);
            gridStartStateSettingsBlob.lateralDeviationTargetChangeSpeedCoef = LateralDeviationTargetChangeSpeedCoef;
            gridStartStateSettingsBlob.maxStateDuration = MaxStateDuration;
            gridStartStateSettingsBlob.attractionLaneAttractionCoef = AttractionLaneAttractionCoef;
        }

        public override IBlobifiable CreateBlobifiable(UniqueId stateId)
        {
            return new AiStateSettingsBlobifiable<GridStartStateSettingsBlob>(stateId, this);
        }
    }
    
    /// <summary>
    /// Abstract base for every state kind. Each subclass returns a fixed FSM id and implements the
    /// three blob hooks. All subclasses share the serialized active-state utility bonus, which
    /// defaults to 30.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public abstract class IVehicleAiStateSettingsData
    {
        public abstract byte GetPseudoStateFsmId();
        public abstract IBlobifiable CreateBlobifiable(UniqueId stateId);
        public abstract BlobifiableInfo GetBlobifiableInfo(UniqueId stateId);
        public abstract void BuildBlob(ref BlobBuilder blobBuilder, UniqueId stateId);
        /// <summary>
        /// This bonus is not written by subclasses directly. It reaches every blob only through
        /// GetCommonStateSettingsData.
        /// </summary>
        public float ActiveStateUtilityBonus => _activeStateUtilityBonus;

        [DtdSerializeField]
        private float _activeStateUtilityBonus = 30f;

        /// <summary>
        /// stateId is not read here; the common data holds the fixed FSM id of the kind and the
        /// bonus.
        /// </summary>
        protected CommonStateSettingsData GetCommonStateSettingsData(UniqueId stateId)
        {
            // Wraps the subclass's fixed byte in an AiFsmStateId. For NormalStateSettingsData, for
            // example, this gives id 1 together with the bonus, 30 unless authored otherwise.
            return new CommonStateSettingsData(new AiFsmStateId(GetPseudoStateFsmId()), ActiveStateUtilityBonus);
        }
    }
    
    /// <summary>
    /// Settings for the normal state. It has FSM id 1 and adds a single utility score, which
    /// defaults to 30, after the common data.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class NormalStateSettingsData : IVehicleAiStateSettingsData
    {
        public float UtilityScore => _utilityScore;

        [DtdSerializeField]
        private float _utilityScore = 30f;

        public override byte GetPseudoStateFsmId()
        {
            return 1;
        }

        public override BlobifiableInfo GetBlobifiableInfo(UniqueId stateId)
        {
            return BlobifiableInfo.CreateBlobifiableInfo<NormalStateSettingsBlob>(
                id: (int)stateId,
                subId: 0);
        }

        public override void BuildBlob(ref BlobBuilder blobBuilder, UniqueId stateId)
        {
            ref NormalStateSettingsBlob normalStateSettingsBlob = ref blobBuilder.ConstructRoot<NormalStateSettingsBlob>();
            normalStateSettingsBlob.commonStateSettingsData = GetCommonStateSettingsData(stateId);
            normalStateSettingsBlob.utilityScore = UtilityScore;
        }

        public override IBlobifiable CreateBlobifiable(UniqueId stateId)
        {
            return new AiStateSettingsBlobifiable<NormalStateSettingsBlob>(stateId, this);
        }
    }

    /// <summary>
    /// Settings for the overtaking state, with FSM id 2. It has no fields of its own, so its blob
    /// carries only the common data.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class OvertakingStateSettingsData : IVehicleAiStateSettingsData
    {
        public override byte GetPseudoStateFsmId()
        {
            return 2;
        }

        public override BlobifiableInfo GetBlobifiableInfo(UniqueId stateId)
        {
            return BlobifiableInfo.CreateBlobifiableInfo<OvertakingStateSettingsBlob>(
                id: (int)stateId,
                subId: 0);
        }

        /// <summary>
        /// The only content written here is the common data, which is the FSM id 2 and the utility
        /// bonus.
        /// </summary>
        public override void BuildBlob(ref BlobBuilder blobBuilder, UniqueId stateId)
        {
            ref OvertakingStateSettingsBlob normalStateSettingsBlob = ref blobBuilder.ConstructRoot<OvertakingStateSettingsBlob>();
            normalStateSettingsBlob.commonStateSettingsData = GetCommonStateSettingsData(stateId);
        }

        public override IBlobifiable CreateBlobifiable(UniqueId stateId)
        {
            return new AiStateSettingsBlobifiable<OvertakingStateSettingsBlob>(stateId, this);
        }
    }

    /// <summary>
    /// A named, uniquely identified entry that owns one state-kind data object. Its id starts as
    /// NeedsRegistration. Both blob methods pass this entry's id to the data object, so _data must
    /// be set before either is called.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiStateSettings : IUnique
    {
        [DtdSerializeField]
        private UniqueId               _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        private string                 _name = "State Settings";
        [DtdSerializeField]
        private IVehicleAiStateSettingsData _data;

        public UniqueId                   UniqueId    => _uniqueId;
        public string                     Name        => _name;
        public IVehicleAiStateSettingsData Data        => _data;

        public override string ToString()
        {
            // Formats the entry as the name followed by the id in square brackets.
            return $"{_name}[{UniqueId}]";
        }

        public IBlobifiable CreateBlobifiable()
        {
            return _data.CreateBlobifiable(_uniqueId);
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return _data.GetBlobifiableInfo(_uniqueId);
        }
    }

    /// <summary>
    /// One node of an FSM layout. The UniqueIdLinker attributes mark both the node's own settings
    /// id and each transition target as ids of VehicleAiStateSettings entries. The settings id
    /// starts as Invalid and the transition list starts empty.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiFsmStateDefinition
    {
        public UniqueId StateSettingsId
        {
            get { return _stateSettingsId; }
            set { _stateSettingsId = value; }
        }

        /// <summary>
        /// The setter replaces the whole list reference instead of copying its items.
        /// </summary>
        public List<UniqueId> TransitionStatesIds
        {
            get { return _transitionStatesIds; }
            set { _transitionStatesIds = value; }
        }

        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleAiStateSettings))]
        private UniqueId _stateSettingsId = UniqueId.Invalid;
        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleAiStateSettings))]
        private List<UniqueId> _transitionStatesIds = new List<UniqueId>();
    }

    /// <summary>
    /// A named, uniquely identified FSM layout whose id starts as NeedsRegistration. Its ToString
    /// uses the same name-and-bracketed-id format as VehicleAiStateSettings.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiFsmStructureSettings : IUnique
    {
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        private string   _name = "Fsm Structure Settings";
        [DtdSerializeField]
        private VehicleAiFsmStructureSettingsData _data;

        public UniqueId                      UniqueId     => _uniqueId;
        public string                        Name         => _name;
        public VehicleAiFsmStructureSettingsData Data => _data;

        public override string ToString()
        {
            return $"{_name}[{_uniqueId}]";
        }
    }

    /// <summary>
    /// The layout of one FSM: an ordered list of state definitions and the index of the starting
    /// state. The index defaults to 0, which is the first definition, and nothing here checks it
    /// against the list's length.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiFsmStructureSettingsData
    {
        [DtdSerializeField]
        private List<VehicleAiFsmStateDefinition> _stateDefinitions = new List<VehicleAiFsmStateDefinition>();
        [DtdSerializeField]
        private int _defaultStateIndex;
        
        public List<VehicleAiFsmStateDefinition> StateDefinitions
        {
            get { return _stateDefinitions; }
            set { _stateDefinitions = value; }
        }

        public int DefaultStateIndex
        {
            get { return _defaultStateIndex; }
            set { _defaultStateIndex = value; }
        }
    }

    /// <summary>
    /// Top-level holder of all state settings and FSM layouts. The two lists are independent.
    /// Layouts reach state settings through UniqueId values, not through positions in the list. The
    /// getters return the live lists, so callers can add or remove entries.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiFsmSettingsContainer
    {
        [DtdSerializeField]
        private List<VehicleAiStateSettings>        _vehicleAiStateSettings = new List<VehicleAiStateSettings>();
        [DtdSerializeField]
        private List<VehicleAiFsmStructureSettings> _vehicleAiFsmStructureSettings = new List<VehicleAiFsmStructureSettings>();


        public List<VehicleAiStateSettings>        VehicleAiStateSettings        => _vehicleAiStateSettings;
        public List<VehicleAiFsmStructureSettings> VehicleAiFsmStructureSettings => _vehicleAiFsmStructureSettings;
    }
}
