/*
 * A work spot bound to one hotspot transform in a building mesh, created by BuildingEngineerSpots
 * from an EngineerHotSpotData entry. Setting the transform caches its name and any
 * IEngineerAnimatedPOI component on it. Animation sync is then forwarded to that component, and
 * the spot can be matched again by name after the transform is destroyed.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.GCU3.Game.Engineers;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class EngineerRuntimeMeshSpot : IEngineerRuntimeSpot, IEngineerAnimatedPOI
	{
		private EngineerHotSpotData _spotData;
		public EngineerHotSpotData SpotData => _spotData;

		private Transform _runtimeTransform;
		/// <summary>
		/// Setting the same transform again does nothing. Setting null clears the cached name and
		/// the animated component.
		/// </summary>
		public Transform RuntimeTransform
		{
			get => _runtimeTransform;
			set
			{
				if(_runtimeTransform == value)
				{
					return;
				}

				_runtimeTransform = value;
				_runtimeTransformName = _runtimeTransform?.name;
				_animatedPOI = _runtimeTransform?.GetComponent<IEngineerAnimatedPOI>();
			}
		}

		private string _runtimeTransformName;
		// can be useful when transform is destroyed and recreated because of a scene reload
		public string RuntimeTransformName => _runtimeTransformName;

		private IEngineerAnimatedPOI _animatedPOI;

		public EngineerRuntimeMeshSpot(EngineerHotSpotData spotData, Transform transform) : base()
		{
			_spotData = spotData;
			RuntimeTransform = transform;
		}

		/// <summary>
		/// The cached name is kept. MatchesUsage reads _spotData, which this clears, so it needs a
		/// spot that has not been deleted.
		/// </summary>
		public override void Delete()
		{
			base.Delete();
			_spotData = null;
			_runtimeTransform = null;
			_animatedPOI = null;
		}

		public override Transform GetSpotTransform()
		{
			if(_runtimeTransform != null)
			{
				return _runtimeTransform;
			}
			Drasario.Common.Logger.LogError(GetType().Name, "Runtime Transform is null : that should not happen !");
			return null;
		}

		public override bool MatchesUsage(EngineerPOIUsageFlags usageFlags)
		{
			return _spotData.UsageFlags.HasFlag(usageFlags);
		}

		/// <summary>
		/// Returns false when the transform had no IEngineerAnimatedPOI at the moment it was set.
		/// </summary>
		public bool TrySynchronizeAnimations(GCU3EngineerAnimationHandler engineerAnimationHandler)
		{
			if(_animatedPOI == null)
			{
				return false;
			}

			return _animatedPOI.TrySynchronizeAnimations(engineerAnimationHandler);
		}
	}
}
