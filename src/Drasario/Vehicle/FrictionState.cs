/*
 * Holds one contact's friction values: for each of the lateral and longitudinal axes an impulse, a
 * combined impulse, a friction coefficient and a slipping coefficient. Merge blends two such
 * states into this one.
 */
using Unity.Burst;
using Unity.Collections;

namespace Drasario.Vehicle
{
	[GenerateTestsForBurstCompatibility]
	internal struct FrictionState
	{
		public float LateralFrictionImpulse;
		public float CombinedLateralFrictionImpulse;
		public float LateralFrictionCoef;
		public float LateralSlippingCoef;

		public float LongitudinalFrictionImpulse;
		public float CombinedLongitudinalFrictionImpulse;
		public float LongitudinalFrictionCoef;
		public float LongitudinalSlippingCoef;

		/// <summary>
		/// Overwrites every field with the mean of the matching fields of the two arguments, so
		/// this instance's previous values play no part; e.g. lateral impulses 2 and 4 give 3.
		/// Passing this instance as one argument averages it with the other.
		/// </summary>
		internal void Merge(FrictionState frictionState1, FrictionState frictionState2)
		{
			LateralFrictionImpulse = (frictionState1.LateralFrictionImpulse + frictionState2.LateralFrictionImpulse) * 0.5f;
			CombinedLateralFrictionImpulse = (frictionState1.CombinedLateralFrictionImpulse + frictionState2.CombinedLateralFrictionImpulse) * 0.5f;
			LateralFrictionCoef = (frictionState1.LateralFrictionCoef + frictionState2.LateralFrictionCoef) * 0.5f;
			LateralSlippingCoef = (frictionState1.LateralSlippingCoef + frictionState2.LateralSlippingCoef) * 0.5f;
			LongitudinalFrictionImpulse = (frictionState1.LongitudinalFrictionImpulse + frictionState2.LongitudinalFrictionImpulse) * 0.5f;
			CombinedLongitudinalFrictionImpulse = (frictionState1.CombinedLongitudinalFrictionImpulse + frictionState2.CombinedLongitudinalFrictionImpulse) * 0.5f;
			LongitudinalFrictionCoef = (frictionState1.LongitudinalFrictionCoef + frictionState2.LongitudinalFrictionCoef) * 0.5f;
			LongitudinalSlippingCoef = (frictionState1.LongitudinalSlippingCoef + frictionState2.LongitudinalSlippingCoef) * 0.5f;
		}
	}
}
