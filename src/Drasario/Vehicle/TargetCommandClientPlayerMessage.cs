/*
 * An unreliable client-player message that carries a vehicle's target command. It holds a target
 * position, longitudinal and anticipated velocities, a racing line item index and lerp
 * coefficient, and a vehicle status. These are serialized after the base fields (type, id, time)
 * in declared order and read back in the same order. The Dynamics reference is never serialized
 * and is cleared on dispose.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
	public sealed class TargetCommandClientPlayerMessage : ClientPlayerMessage
	{
		/// <summary>
		/// The base fields take 10 bytes, and the four 4-byte values plus the short add 18, which
		/// leaves 12 for the position.
		/// </summary>
		const int DataBufferSize = 40;

		Dynamics _dynamics;
		
		/// <summary>
		/// Positive infinity marks that no target has been set; IsValid compares against it, so Set
		/// or the property must run first.
		/// </summary>
		Vector3 _targetPosition = Vector3.positiveInfinity;
		
		float _longitudinalVelocity;

		float _anticipatedVelocity;
		
		int _racingLineItemIndex = -1;

		float _racingLineLerpCoefficient;

		short _vehicleStatus = -1;

		public TargetCommandClientPlayerMessage(byte id, Dynamics dynamics) : base((byte)NetworkClientPlayerMessageType.TargetCommand, id, isReliable: false, dataBufferSize: DataBufferSize)
		{
			_dynamics = dynamics;
		}
		
		public Dynamics Dynamics => _dynamics;
		
		internal bool IsValid => !_targetPosition.Equals(Vector3.positiveInfinity);

		/// <summary>
		/// Divides Time by the fixed delta time. For example, a Time of 100 with a 0.02 step gives
		/// 5000.
		/// </summary>
		public float FrameCount => (float)Time / CommonDOTSManager.Instance.FixedDeltaTime;
		public Vector3 TargetPosition { get => _targetPosition; set => _targetPosition = value; }
		
		public float LongitudinalVelocity { get => _longitudinalVelocity; set => _longitudinalVelocity = value; }
		public float AnticipatedVelocity { get => _anticipatedVelocity; set => _anticipatedVelocity = value; }
		public int RacingLineItemIndex { get => _racingLineItemIndex ; set => _racingLineItemIndex = value; }
		
		/// <summary>
		/// Clamped to [0, 1], so 1.3 is stored as 1, and Set applies the same clamp.
		/// </summary>
		public float RacingLineLerpCoefficient { get => _racingLineLerpCoefficient ; set => _racingLineLerpCoefficient = Mathf.Clamp01(value); }
		public short VehicleStatus { get => _vehicleStatus ; set => _vehicleStatus = value; }

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Drops the Dynamics reference after the base class has closed the writer and reader.
			_dynamics = null;
		}
		
		public void Set(Vector3 targetPosition, float longitudinalVelocity, float anticipatedVelocity, int racingLineItemIndex, float racingLineLerpCoefficient, short vehicleStatus)
		{
			_targetPosition = targetPosition;
			_longitudinalVelocity = longitudinalVelocity;
			_anticipatedVelocity = anticipatedVelocity;
			_racingLineItemIndex = racingLineItemIndex;
			_racingLineLerpCoefficient = Mathf.Clamp01(racingLineLerpCoefficient);
			_vehicleStatus = vehicleStatus;
		}

		protected internal override void Serialize(SerializationWriter writer)
		{
			base.Serialize(writer);
			_targetPosition.Serialize(writer);
			writer.Write(_longitudinalVelocity);
			writer.Write(_anticipatedVelocity);
			writer.Write(_racingLineItemIndex);
			writer.Write(_racingLineLerpCoefficient);
			writer.Write(_vehicleStatus);
		}
		
		protected internal override void Deserialize(SerializationReader reader)
		{
			base.Deserialize(reader);
			_targetPosition.Deserialize(reader);
			_longitudinalVelocity = reader.ReadSingle();
			_anticipatedVelocity = reader.ReadSingle();
			_racingLineItemIndex = reader.ReadInt32();
			_racingLineLerpCoefficient = reader.ReadSingle();
			// Read as a 16-bit value to match the short written by Serialize.
			_vehicleStatus = reader.ReadInt16();
		}
	}
}
