/*
 * Drives a traffic wheel's visuals. TryInitializeWheel finds the Stator and Rotor transforms and
 * estimates the wheel radius from the rotor renderer bounds. UpdateTransformComponents then turns
 * the stator for steering and spins the rotor by the distance travelled. Initialization must
 * succeed first, because the update uses both transforms and the radius.
 */
using UnityEngine;
using Unity.Mathematics;

using static Unity.Mathematics.math;
using Drasario.Common;

using quaternion = Unity.Mathematics.quaternion;
using math = Unity.Mathematics.math;

namespace Drasario.GCU3.Actor
{
	public class TrafficWheel
	{
		internal const string STATOR_NAME = "Stator";
		internal const string ROTOR_NAME = "Rotor";

		private float _radius;

		private Transform _transform;
		private Transform _statorTransform;
		private Transform _rotorTransform;

		private float _rotorLocalAngleX = 0.0f;
		private float _statorSteeringAngle = float.NaN;

		internal bool TryInitializeWheel(Transform transform)
		{
			_transform = transform;

			if( _transform != null)
			{
				_statorTransform = _transform.FindChildRecursively(STATOR_NAME, true);

				if( _statorTransform == null)
				{
					IDrasarioLogger.LogError<GCU3Tags.Vehicle>("No stator with name " + STATOR_NAME + " is found in the hierarcky. Abort.");
					return false;
				}

				// The rotor is searched for only under the stator, so it must sit beneath it.
				_rotorTransform = _statorTransform.FindChild(ROTOR_NAME, true);

				if( _rotorTransform == null)
				{
					IDrasarioLogger.LogError<GCU3Tags.Vehicle>("No rotor with name " + ROTOR_NAME + " is found in the hierarcky. Abort.");
					return false;
				}
			}
			else
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>("No valid transform. Abort.");
				return false;
			}

			MeshRenderer[] meshRenders = _transform.gameObject.GetComponentsInChildren<MeshRenderer>(true);

			Bounds totalBounds = new Bounds();

			bool foundRenderer = false;

			for (int i = 0; i < meshRenders.Length; i++)
			{
				MeshRenderer mr = meshRenders[i];
				
				// Only renderers whose names contain both Rotor and RES contribute, with their
				// bounds converted into the wheel transform's local space.
				if(mr.name.Contains(ROTOR_NAME) && mr.name.Contains("RES"))
				{
					totalBounds.Encapsulate(_transform.GetLocalBounds(mr.bounds));
					foundRenderer = true;
				}
			}

			if (!foundRenderer)
			{
				IDrasarioLogger.LogWarning<GCU3Tags.Vehicle>("No bounds found for the wheel, it will take default bounds");
				_radius = 1.0f;
			}
			else
			{
				// Half the local height, slightly reduced: local bounds 0.7 tall give extents.y
				// 0.35 and a radius of 0.3465.
				_radius = 0.99f * totalBounds.extents.y;
			}

			// Update method won't do anything if it useFixed update is too slow to keep up with the refresh rate.
			// forcing a different value (that nobody will use) at the beginning corrects the issue during initialization if framerate is small
			_rotorLocalAngleX = 0.0f;
			// NaN compares unequal to every float, so the next update always writes the stator
			// rotation.
			_statorSteeringAngle = float.NaN;


			return true;
		}

		internal void UpdateTransformComponents( float steeringAngle, float longitudinalVelocity, float deltaTime)
		{
			if (steeringAngle != _statorSteeringAngle)
			{
				quaternion statorRotation = quaternion.AxisAngle(up(), steeringAngle);
				
				_statorSteeringAngle = steeringAngle;
				_statorTransform.localRotation = statorRotation;
			}

			// The angle advances by velocity over radius times the step: 10 / 0.35 * 0.02 adds
			// about 0.571 radians.
			_rotorLocalAngleX += (longitudinalVelocity / _radius) * deltaTime;
			quaternion rotorRotation = quaternion.AxisAngle(right(), _rotorLocalAngleX);
			_rotorTransform.localRotation = rotorRotation;
		}
	}
}
