/*
 * Holds one snapshot of a four-wheel vehicle's aerodynamic values: two local impulse vectors, two
 * extra scales, and four kilogram-valued loads and dampings. FillFromNative copies them out of a
 * DOTS.NativeFourWheelElement and ApplyNative writes them back, so the same eight fields move in
 * both directions with the native element. Clone and Set give independent copies, Lerp blends two
 * snapshots, and Serialize hands every field to an ISerializer under its own field name. The
 * vectors are kept as Vector3 and converted to float3 only at the edges.
 */
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
	public class AeroMotion : ISerializable
	{
		/// <summary>
		/// Stored as Vector3 so Lerp can use Vector3.Lerp; the property casts to float3 on each
		/// read.
		/// </summary>
		Vector3 _localDragImpulse;
		public float3 LocalDragImpulse => (float3)_localDragImpulse;

		Vector3 _localSideForceImpulse;
		public float3 LocalSideForceImpulse => (float3)_localSideForceImpulse;

		float _extraAeroDampingScale;
		public float ExtraAeroDampingScale => _extraAeroDampingScale;

		float _extraAeroLoadScale;
		public float ExtraAeroLoadScale => _extraAeroLoadScale;
		
		float _aeroDampingInKg;
		public float AeroDampingInKg => _aeroDampingInKg;

		float _aeroLateralDampingInKg;
		public float AeroLateralDampingInKg => _aeroLateralDampingInKg;

		float _aeroLoadInKg;
		public float AeroLoadInKg => _aeroLoadInKg;

		float _aeroGroundLoadInKg;
		public float AeroGroundLoadInKg => _aeroGroundLoadInKg;

		/// <summary>
		/// All fields are value types, so the clone shares no state with this instance and later
		/// changes to either stay separate.
		/// </summary>
		internal AeroMotion Clone()
		{
			var clone = new AeroMotion();
			clone.Set(this);
			return clone;
		}

		internal void Set(AeroMotion source)
		{
			_localDragImpulse = source._localDragImpulse;
			_localSideForceImpulse = source._localSideForceImpulse;
			_extraAeroDampingScale = source._extraAeroDampingScale;
			_extraAeroLoadScale = source._extraAeroLoadScale;
			_aeroDampingInKg = source._aeroDampingInKg;
			_aeroLateralDampingInKg = source._aeroLateralDampingInKg;
			_aeroLoadInKg = source._aeroLoadInKg;
			_aeroGroundLoadInKg = source._aeroGroundLoadInKg;
		}

		/// <summary>
		/// Passes all eight fields by ref, each keyed by its field name, in the same order as Set.
		/// </summary>
		public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			serializer.Serialize(ref _localDragImpulse, nameof(_localDragImpulse));
			serializer.Serialize(ref _localSideForceImpulse, nameof(_localSideForceImpulse));
			serializer.Serialize(ref _extraAeroDampingScale, nameof(_extraAeroDampingScale));
			serializer.Serialize(ref _extraAeroLoadScale, nameof(_extraAeroLoadScale));
			serializer.Serialize(ref _aeroDampingInKg, nameof(_aeroDampingInKg));
			serializer.Serialize(ref _aeroLateralDampingInKg, nameof(_aeroLateralDampingInKg));
			serializer.Serialize(ref _aeroLoadInKg, nameof(_aeroLoadInKg));
			serializer.Serialize(ref _aeroGroundLoadInKg, nameof(_aeroGroundLoadInKg));
		}

		internal void FillFromNative(in DOTS.NativeFourWheelElement nativeFourWheelElement)
		{
			_localDragImpulse = nativeFourWheelElement.LocalDragImpulse;
			_localSideForceImpulse = nativeFourWheelElement.LocalSideForceImpulse;
			_extraAeroDampingScale = nativeFourWheelElement.ExtraAeroDampingScale;
			_extraAeroLoadScale = nativeFourWheelElement.ExtraAeroLoadScale;
			_aeroDampingInKg = nativeFourWheelElement.AeroDampingInKg;
			_aeroLateralDampingInKg = nativeFourWheelElement.AeroLateralDampingInKg;
			_aeroLoadInKg = nativeFourWheelElement.AeroLoadInKg;
			_aeroGroundLoadInKg = nativeFourWheelElement.AeroGroundLoadInKg;
		}

		/// <summary>
		/// The element is taken by ref, so the caller's struct itself is updated; FillFromNative is
		/// the reverse mapping, and both must list the same fields.
		/// </summary>
		internal void ApplyNative(ref DOTS.NativeFourWheelElement nativeFourWheelElement)
		{
			nativeFourWheelElement.LocalDragImpulse = (float3)_localDragImpulse;
			nativeFourWheelElement.LocalSideForceImpulse = (float3)_localSideForceImpulse;
			nativeFourWheelElement.ExtraAeroDampingScale = _extraAeroDampingScale;
			nativeFourWheelElement.ExtraAeroLoadScale = _extraAeroLoadScale;
			nativeFourWheelElement.AeroDampingInKg = _aeroDampingInKg;
			nativeFourWheelElement.AeroLateralDampingInKg = _aeroLateralDampingInKg;
			nativeFourWheelElement.AeroLoadInKg = _aeroLoadInKg;
			nativeFourWheelElement.AeroGroundLoadInKg = _aeroGroundLoadInKg;
		}

		/// <summary>
		/// A ratio of 0 gives previousSource and 1 gives nextSource; at 0.25, an AeroLoadInKg of
		/// 100 and 200 gives 125. Vector3.Lerp clamps ratio to [0,1] while math.lerp does not, so
		/// outside that range the two vectors stop at an end while the six scalars extrapolate.
		/// </summary>
		internal void Lerp(AeroMotion previousSource, AeroMotion nextSource, float ratio)
		{
			_localDragImpulse = Vector3.Lerp(previousSource._localDragImpulse, nextSource._localDragImpulse, ratio);
			_localSideForceImpulse = Vector3.Lerp(previousSource._localSideForceImpulse, nextSource._localSideForceImpulse, ratio);
			_extraAeroDampingScale = math.lerp(previousSource._extraAeroDampingScale, nextSource._extraAeroDampingScale, ratio);
			_extraAeroLoadScale = math.lerp(previousSource._extraAeroLoadScale, nextSource._extraAeroLoadScale, ratio);
			_aeroDampingInKg = math.lerp(previousSource._aeroDampingInKg, nextSource._aeroDampingInKg, ratio);
			_aeroLateralDampingInKg = math.lerp(previousSource._aeroLateralDampingInKg, nextSource._aeroLateralDampingInKg, ratio);
			_aeroLoadInKg = math.lerp(previousSource._aeroLoadInKg, nextSource._aeroLoadInKg, ratio);
			_aeroGroundLoadInKg = math.lerp(previousSource._aeroGroundLoadInKg, nextSource._aeroGroundLoadInKg, ratio);
		}
	}
}
