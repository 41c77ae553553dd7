/*
 * Base for the engineer work spots. It keeps a validity status and an occupation, and raises an
 * event only when either one actually changes. Position, rotation and name come from the transform
 * each subclass resolves. A spot is eligible only while Valid and Empty, and Delete turns it
 * Invalid_Destroyed.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.GCU3.Game.Engineers;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public abstract class IEngineerRuntimeSpot : IDeletable, IEngineerPOI
	{
		private EngineerPOIStatus _currentValidity;

		private RuntimeSpotOccupation _currentOccupation;
		[HideInInspector]
		public RuntimeSpotOccupation CurrentOccupation => _currentOccupation;

		#region IEngineerPOI implementation

		/// <summary>
		/// These fall back to the origin, to identity and to null when the subclass returns no
		/// transform.
		/// </summary>
		public Vector3 Location => GetSpotTransform()?.position ?? Vector3.zero;

		public Quaternion Rotation => GetSpotTransform()?.rotation ?? Quaternion.identity;

		public string Identifier => GetSpotTransform()?.name;

		public EngineerPOIStatus Status => _currentValidity;

		#endregion

		public abstract UnityEngine.Transform GetSpotTransform();

		/// <summary>
		/// Both subclasses shown call this first, so StatusChanged listeners hear Invalid_Destroyed
		/// before the subclass clears its references.
		/// </summary>
		public virtual void Delete()
		{
			SetValidity(EngineerPOIStatus.Invalid_Destroyed);
		}

		public virtual bool IsEligible()
		{
			return _currentValidity == EngineerPOIStatus.Valid && _currentOccupation == RuntimeSpotOccupation.Empty;
		}

		public void SetValidity(EngineerPOIStatus newValidity)
		{
			if(newValidity != _currentValidity)
			{
				_currentValidity = newValidity;
				_statusChangedEvent?.Invoke(_currentValidity);
			}
		}

		public void SetOccupation(RuntimeSpotOccupation newOccupation)
		{
			if(newOccupation != _currentOccupation)
			{
				_currentOccupation = newOccupation;
				_occupationChangedEvent?.Invoke(_currentOccupation);
			}
		}

		/// <summary>
		/// Backing delegates for the explicit event accessors. They stay null until a handler is
		/// added, which is why they are invoked with a null check.
		/// </summary>
		private Action<RuntimeSpotOccupation> _occupationChangedEvent;
		public event Action<RuntimeSpotOccupation> OccupationChanged
		{
			add => _occupationChangedEvent += value;
			remove => _occupationChangedEvent -= value;
		}

		private Action<EngineerPOIStatus> _statusChangedEvent;
		public event Action<EngineerPOIStatus> StatusChanged
		{
			add => _statusChangedEvent += value;
			remove => _statusChangedEvent -= value;
		}

		public abstract bool MatchesUsage(EngineerPOIUsageFlags usageFlags);
	}
}
