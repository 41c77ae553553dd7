/*
 * Holds a vehicle's driving settings as Unity-serialized fields behind read-only properties:
 * dynamics mode, hero flag, collider and collision switches, collision mass scale, drift ratio and
 * damageable part names. Values come either from serialized data, where the field initializers
 * supply the defaults, or from the constructor with optional arguments. After that, only the input
 * controller can be changed.
 */
using System;
using Drasario.Common;
using Drasario.Common.Inputs;
using Drasario.Core;
using Drasario.Core.Savegame;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Inputs;
using UnityEngine;

namespace Drasario.Racing.Vehicle.Profile
{
	[Serializable]
	public class VehicleDynamicsProfile : ISavable
	{
		[SerializeField]
		private VehiclePhysicsDescription.DynamicsMode _dynamicsMode;
		public VehiclePhysicsDescription.DynamicsMode DynamicsMode => _dynamicsMode;

		[SerializeField]
		private bool _isMotionLockedAtStart = true;
		[SerializeField]
		private bool _isHero = false;
		[SerializeField]
		private bool _useSimplifiedCollider = false;
		[SerializeField]
		private bool _hasCollision = true;
		[SerializeField]
		private bool _hasCollisionWithVehicle = true;
		/// <summary>
		/// Range only limits the Inspector slider, and the constructor stores whatever scale it is
		/// given.
		/// </summary>
		[SerializeField, Range(0, 1)]
		private float _collisionMassScale = 1.0f;

		public bool UseSimplifiedCollider => _useSimplifiedCollider;
		public bool IsMotionLockedAtStart => _isMotionLockedAtStart;
		public bool HasCollision => _hasCollision;
		public bool IsHero => _isHero;
		public bool HasCollisionWithVehicle => _hasCollisionWithVehicle;

		[SerializeField] 
		private string[] _damageablePartNames;
		public string[] DamageablePartNames => _damageablePartNames;

		public float CollisionMassScale => _collisionMassScale;

		[SerializeField]
		private float _driftContextRatio;
		public float DriftContextRatio => _driftContextRatio;

		/// <summary>
		/// This field is not marked for serialization, so it is null after loading and must be
		/// assigned through the constructor or the setter.
		/// </summary>
		private IInputController _inputController;
		public IInputController InputController
		{
			get => _inputController;
			set => _inputController = value;
		}

		/// <summary>
		/// With no arguments, C# picks this overload over the one whose arguments are all optional,
		/// so the field initializers apply, such as motion locked at start and collisions on.
		/// </summary>
		public VehicleDynamicsProfile() { }

		/// <summary>
		/// DriftContextRatio has no parameter here and stays 0.
		/// </summary>
		public VehicleDynamicsProfile(VehiclePhysicsDescription.DynamicsMode dynamicsMode = VehiclePhysicsDescription.DynamicsMode.Normal, bool isHero = false, bool useSimplifiedCollider = false, bool isMotionLockedAtStart = true, bool hasCollision = true, bool hasCollisionWithVehicle = true, IInputController inputController = null, string[] damageablePartNames = null, float collisionMassScale = 1f)
		{
			_dynamicsMode = dynamicsMode;
			_isHero = isHero;
			_useSimplifiedCollider = useSimplifiedCollider;
			_isMotionLockedAtStart = isMotionLockedAtStart;
			_damageablePartNames = damageablePartNames;
			_hasCollision = hasCollision;
			_hasCollisionWithVehicle = hasCollisionWithVehicle;
			_inputController = inputController;
			_collisionMassScale = collisionMassScale;
		}
	}
}
