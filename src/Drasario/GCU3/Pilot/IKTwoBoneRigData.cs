/*
 * Serializable settings for one two-bone IK limb rig, edited in the Unity inspector and read
 * through read-only properties by IKTwoBoneRigSpawner. The names select existing bones or name
 * objects the spawner creates in the pilot hierarchy. The weights, offsets and axis flags are
 * copied into a TwoBoneIKConstraint and a MultiRotationConstraint that sit on the same rig object.
 */
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Serialization;

namespace Drasario.GCU3.Pilot
{
    [System.Serializable]
    public sealed class IKTwoBoneRigData
    {
        #region API

        /// <summary>
        /// Applied to the Rig component itself, so it scales both constraints placed on that rig.
        /// </summary>
        public float Weight => _weight;

        public string RigName => _rigName;

        /// <summary>
        /// Target and hint are objects the spawner creates under the rig, not bones that must
        /// already exist.
        /// </summary>
        public string TargetName => _targetName;

        public string HintName => _hintName;

        /// <summary>
        /// Root, mid and tip must already exist somewhere under the pilot; the spawner throws if
        /// any of them is missing.
        /// </summary>
        public string RootName => _rootName;

        public string MidName => _midName;

        public string TipName => _tipName;

        public Vector3 HintLocalPosition => _hintLocalPosition;

        public bool MaintainTargetPositionOffset => _maintainTargetPositionOffset;

        public bool MaintainTargetRotationOffset => _maintainTargetRotationOffset;

        public float TargetPositionWeight => _targetPositionWeight;

        public float TargetRotationWeight => _targetRotationWeight;

        public float HintWeight => _hintWeight;

        /// <summary>
        /// Bone turned by the MultiRotationConstraint to follow the IK target's rotation, found by
        /// recursive search.
        /// </summary>
        public string TipRotatingName => _tipRotatingName;

        public Vector3 RotationOffset => _rotationOffset;

        /// <summary>
        /// Each flag selects whether the matching axis is constrained; all three are on by default.
        /// </summary>
        public Vector3Bool ConstraintAxes => _constraintAxes;

        public RigEffectorData.Style TargetEffector => _targetEffector;

        public RigEffectorData.Style HintEffector => _hintEffector;
        #endregion

        #region Variables

        [Tooltip("Weight of the global rig.")]
        [SerializeField, Range(0.0f, 1.0f)] private float _weight = 1.0f;

        [Tooltip("Name of the rig object.")]
        [SerializeField] private string _rigName = "IK_HandWheel_X_rig";

        [Tooltip("Name of the target object.")]
        [SerializeField] private string _targetName = "IK_HandWheel_X_target";

        [Tooltip("Name of the hint object.")]
        [FormerlySerializedAs("HintName")]
        [SerializeField] private string _hintName = "IK_HandWheel_X_hint";

        [Header("TwoBoneIKConstraint")]

        [Tooltip("Name of the bone use for root of the TwoBoneIKConstraint.")]
        [SerializeField] private string _rootName = "Shoulder_X";

        [Tooltip("Name of the bone use for mid of the TwoBoneIKConstraint.")]
        [SerializeField] private string _midName = "Elbow_X";

        [Tooltip("Name of the bone use for tip of the TwoBoneIKConstraint.")]
        [SerializeField] private string _tipName = "H_Hand_X";

        [Space]

        [Tooltip("Local position of the hint.")]
        [SerializeField] private Vector3 _hintLocalPosition = Vector3.zero;

        [Tooltip("True to maintain the target position offset.")]
        [SerializeField] private bool _maintainTargetPositionOffset;

        [Tooltip("True to maintain the target rotation offset.")]
        [SerializeField] private bool _maintainTargetRotationOffset;

        /// <summary>
        /// The Range attributes clamp these to 0..1 only in the inspector; code can still hold
        /// other values.
        /// </summary>
        [Tooltip("Value of the position weight.")]
        [SerializeField, Range(0.0f, 1.0f)] private float _targetPositionWeight = 1.0f;

        [Tooltip("Value of the rotaiton weight.")]
        [SerializeField, Range(0.0f, 1.0f)] private float _targetRotationWeight = 1.0f;

        /// <summary>
        /// Defaults to 0, so the hint has no influence on the bend until this is raised.
        /// </summary>
        [Tooltip("Value of the hint weight.")]
        [SerializeField, Range(0.0f, 1.0f)] private float _hintWeight;

        [Header("MultiRotationConstraint")]

        [Tooltip("Name of the bone use for constraint object of the MultiRotationConstraint.")]
        [SerializeField] private string _tipRotatingName = "Wrist_1_X";

        [Tooltip("Rotation offset to apply to the tip rotating bone.")]
        [SerializeField] private Vector3 _rotationOffset = Vector3.zero;

        [Tooltip("True to constraint axes.")]
        [SerializeField] private Vector3Bool _constraintAxes = new(true, true, true);

        [Header("Effector")]

        [SerializeField] RigEffectorData.Style _targetEffector;
        [SerializeField] RigEffectorData.Style _hintEffector;

        #endregion
    }
}
