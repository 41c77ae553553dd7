/*
 * Stores, as a ScriptableObject asset, the transform names and Vector3 offsets for pilot IK: a
 * steering wheel, left and right hand IK targets and handles, a gearbox handle, and left and right
 * foot pedal targets and handles. Each value is a serialized private field read through a
 * read-only property.
 */
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
	public sealed class PilotIKAnimationsSettings : ScriptableObject
	{
		/// <summary>
		/// Each property sits just above the field it exposes, so attributes such as Header that
		/// come after it still attach to the field and label its inspector section.
		/// </summary>
		public string SteeringWheelTransformName => _steeringWheelTransformName;
		/// <summary>
		/// The initializers are the values a new asset starts with; a saved asset keeps its
		/// serialized values instead.
		/// </summary>
		[SerializeField]
		private string _steeringWheelTransformName = "H_SteeringWheel";

		public string SteeringWheelIKTargetLeft => _steeringWheelIKTargetLeft;
		[Header("Left Hand")]
		[SerializeField]
		private string _steeringWheelIKTargetLeft = "IK_HandWheel_L_target";
		public string SteeringWheelHandleLeft => _steeringWheelHandleLeft;
		[SerializeField]
		private string _steeringWheelHandleLeft = "H_LeftHand";
		public Vector3 SteeringWheelHandleLeftOffset => _steeringWheelHandleLeftOffset;
		[SerializeField]
		private Vector3 _steeringWheelHandleLeftOffset = Vector3.zero;

		public string SteeringWheelIKTargetRight => _steeringWheelIKTargetRight;
		[Header("Right Hand")]
		[SerializeField]
		private string _steeringWheelIKTargetRight = "IK_HandWheel_R_target";
		public string SteeringWheelHandleRight => _steeringWheelHandleRight;
		[SerializeField]
		private string _steeringWheelHandleRight = "H_RightHand";
		public Vector3 SteeringWheelHandleRightOffset => _steeringWheelHandleRightOffset;
		[SerializeField]
		private Vector3 _steeringWheelHandleRightOffset = Vector3.zero;

		public string GearBox => _gearBox;
		[Header("GearBox")]
		[SerializeField]
		private string _gearBox = "H_Gear";
		public Vector3 GearBoxOffset => _gearBoxOffset;
		[SerializeField]
		private Vector3 _gearBoxOffset = Vector3.zero;

		/// <summary>
		/// Unlike the hands and the gearbox, the foot pedals have no offset fields.
		/// </summary>
		public string PedalIKTargetLeft => _pedalIKTargetLeft;
		[Header("Left Foot")]
		[SerializeField]
		private string _pedalIKTargetLeft = "IK_FootPedal_L_target";
		public string PedalHandleLeft => _pedalHandleLeft;
		[SerializeField]
		private string _pedalHandleLeft = "H_LeftFoot";

		public string PedalIKTargetRight => _pedalIKTargetRight;
		[Header("Right Foot")]
		[SerializeField]
		private string _pedalIKTargetRight = "IK_FootPedal_R_target";
		public string PedalHandleRight => _pedalHandleRight;
		[SerializeField]
		private string _pedalHandleRight = "H_RightFoot";
	}
}
