using System;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Drasario.GCU3.Pilot
{
    /// <summary>
    /// Transform names looked up by name in the vehicle hierarchy; a renamed transform disables
    /// that hand's IK and logs an error.
    /// </summary>
    [Serializable]
    public sealed class IKHandWheelAnimationSettings
    {
        public string SteeringWheelHandleLeft => _steeringWheelHandleLeft;
        public string SteeringWheelHandleRight => _steeringWheelHandleRight;
        public IKTwoBoneRigData LeftHandWheelRigData => _leftHandWheelRigData;
        public IKTwoBoneRigData RightHandWheelRigData => _rightHandWheelRigData;

        public string HandWheelIKTargetLeft => _leftHandWheelRigData.TargetName;
        public string HandWheelIKTargetRight => _rightHandWheelRigData.TargetName;

        /// <summary>
        /// Name of the transform that define the position of the left hand on the wheel.
        /// </summary>
        [Tooltip("Name of the transform that define the position of the left hand on the wheel.")]
        [SerializeField]
        private string _steeringWheelHandleLeft = "H_SteeringWheel_Hand_L";

        /// <summary>
        /// Name of the transform that define the position of the right hand on the wheel.
        /// </summary>
        [Tooltip("Name of the transform that define the position of the right hand on the wheel.")]
        [SerializeField]
        private string _steeringWheelHandleRight = "H_SteeringWheel_Hand_R";

        /// <summary>
        /// Settings for the two bone IK of the left arm.
        /// </summary>
        [Tooltip("Settings for the two bone IK of the left arm.")]
        [SerializeField]
        private IKTwoBoneRigData _leftHandWheelRigData;

        /// <summary>
        /// Settings for the two bone IK of the right arm.
        /// </summary>
        [Tooltip("Settings for the two bone IK of the right arm.")]
        [SerializeField]
        private IKTwoBoneRigData _rightHandWheelRigData;
    }
}
