/*
 * Inspector-editable settings read by the duel module. They set the cap and time curve for
 * distance damage, and for collisions a global multiplier and angle floor. Friction and impact
 * each get their own damage bounds, speed thresholds, damage curves and speed ranges.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Race
{
	[UseVisualElements]
	[Serializable]
	public sealed class DuelRaceModeModuleParameters : Drasario.Core.Game.IGameModeModuleParameters
	{
		[Header("General")]
		[SerializeField, Range(1, 100)]
		[Tooltip("Max % of total life that distance-based damage can remove across the duel. Does NOT affect collision damage.")]
		private int _maxLifeLostLimit = 20;
		public int MaxLifeLostLimit => _maxLifeLostLimit;

		[SerializeField, Range(30, 600)]
		[Tooltip("After this many seconds, the duel time multiplier stops increasing.")]
		private float _duelMaxTime = 120.0f;
		public float DuelMaxTime => _duelMaxTime;

		[SerializeField]
		[Tooltip("Time-based damage multiplier. X = normalized time (0..1), Y = multiplier (e.g., 2 = double). Used by the duel's distance damages.")]
		private AnimationCurve _damageMultiplierCurve = AnimationCurve.Linear(0, 1, 1, 4);
		public AnimationCurve DamageMultiplierCurve => _damageMultiplierCurve;

		[Header("Collision / Common")]
		[SerializeField, Range(0f, 5f)]
		[Tooltip("Master multiplier for all collision damage.")]
		private float _collisionGlobalMultiplier = 2f;
		public float CollisionGlobalMultiplier => _collisionGlobalMultiplier;

		[SerializeField, Range(0f, 1f)]
		[Tooltip("Minimum angle influence for collisions. Prevents side/rear contacts from dealing zero damage.")]
		private float _angleFloor = 0.1f;
		public float AngleFloor => _angleFloor;

		// Friction collision
		[Header("Collision / Friction")]
		[SerializeField, Min(0f)]
		[Tooltip("Lowest possible damage per friction tick.")]
		private float _minFrictionDamageTaken = 0.1f;
		public float MinFrictionDamageTaken => _minFrictionDamageTaken;

		[SerializeField, Min(0f)]
		[Tooltip("Highest possible damage per friction tick.")]
		private float _maxFrictionDamageTaken = 3f;
		public float MaxFrictionDamageTaken => _maxFrictionDamageTaken;

		[SerializeField, Tooltip("Minimum tangential speed for the collision to damage the player.")]
		private Speed _minTangentialFrictionCollisionSpeed;
		public Speed MinTangentialFrictionCollisionSpeed => _minTangentialFrictionCollisionSpeed;

		[SerializeField, Tooltip("Minimum normal speed for the collision to damage the player.")]
		private Speed _minNormalFrictionCollisionSpeed;
		public Speed MinNormalFrictionCollisionSpeed => _minNormalFrictionCollisionSpeed;

		[SerializeField]
		[Tooltip("Friction damage curve. Input t comes from speed remapped between the range below (0..1).")]
		private AnimationCurve _collisionFrictionDamageCurve = AnimationCurve.Linear(0, 0, 1, 1);
		public AnimationCurve CollisionFrictionDamageCurve => _collisionFrictionDamageCurve;

		[SerializeField]
		[Tooltip("Speed range in km/h used to compute t in [0..1] for the friction curve.")]
		private Vector2 _frictionVelocityRangeKmph = new Vector2(0, 150);
		public Vector2 FrictionVelocityRangeKmph => _frictionVelocityRangeKmph;

		// Impact collision
		[Header("Collision / Impact")]
		[SerializeField, Min(0f)]
		[Tooltip("Lowest possible damage for an impact.")]
		private float _minImpactDamageTaken = 0.1f;
		public float MinImpactDamageTaken => _minImpactDamageTaken;

		[SerializeField, Min(0f)]
		[Tooltip("Highest possible damage for an impact.")]
		private float _maxImpactDamageTaken = 10.0f;
		public float MaxImpactDamageTaken => _maxImpactDamageTaken;

		[SerializeField, Tooltip("Minimum tangential speed for the collision to damage the player.")]
		private Speed _minTangentialImpactCollisionSpeed;
		public Speed MinTangentialImpactCollisionSpeed => _minTangentialImpactCollisionSpeed;

		[SerializeField, Tooltip("Minimum normal speed for the collision to damage the player.")]
		private Speed _minNormalImpactCollisionSpeed;
		public Speed MinNormalImpactCollisionSpeed => _minNormalImpactCollisionSpeed;

		[SerializeField]
		[Tooltip("Impact damage curve. Input t comes from speed remapped between the range below (0..1).")]
		private AnimationCurve _collisionImpactDamageCurve = AnimationCurve.Linear(0, 0, 1, 1);
		public AnimationCurve CollisionImpactDamageCurve => _collisionImpactDamageCurve;

		[SerializeField]
		[Tooltip("Speed range in km/h used to compute t in [0..1] for the impact curve.")]
		private Vector2 _impactVelocityRangeKmph = new Vector2(0, 150);
		public Vector2 ImpactVelocityRangeKmph => _impactVelocityRangeKmph;
	}
}
