/*
 * A hand-placed work spot stored in a WorkSpotGroup. A zone component gives it a root transform on
 * enable. The spot then resolves its transform as a named child of that root, or as the root
 * itself, and applies its own usage flags. Setting the root or the local rotation recomputes an
 * orientation from the Euler angles.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.GCU3.Game.Engineers;

namespace Drasario.GCU3.Game.PerformanceShop
{
	[Serializable]
	public class SimpleWorkSpot : IEngineerRuntimeSpot
	{
		[SerializeField, HideInInspector]
		private string _zoneTransformName = string.Empty;
		public string ZoneTransformName 
		{ 
			get => _zoneTransformName; 
			set => _zoneTransformName = value;
		}

		[SerializeField, HideInInspector]
		private int _workAnimation;
		public int WorkAnimation 
		{ 
			get => _workAnimation; 
			set => _workAnimation = value;
		}

		[SerializeField, HideInInspector]
		private Vector3 _localPosition = Vector3.zero;
		public Vector3 LocalPosition 
		{ 
			get => _localPosition; 
			set => _localPosition = value;
		}

		[SerializeField, HideInInspector]
		private Vector3 _localRotation = Vector3.zero;
		public Vector3 LocalRotation 
		{ 
			get => _localRotation; 
			set
			{
				_localRotation = value; 
				RuntimeRootTransformChanged();
			}
		}

		[SerializeField, HideInInspector]
		private EngineerPOIUsageFlags _usageFlags = EngineerPOIUsageFlags.Everything;

		/// <summary>
		/// Derived from LocalRotation by RuntimeRootTransformChanged, as a quaternion built from
		/// Euler degrees.
		/// </summary>
		private Quaternion _runtimeZoneLocalOrientation = Quaternion.identity;

		public string Name
		{
			get
			{
				if(ZoneTransformName != string.Empty)
				{
					return ZoneTransformName;
				}

				return "Root Spot";
			}
		}
	
		private Transform _runtimeRootTransform;
		[HideInInspector]
		public Transform RuntimeRootTransform => _runtimeRootTransform;

		/// <summary>
		/// With the root cleared, GetSpotTransform logs an error and returns null until a root is
		/// set again, for example by the zone's next OnEnable.
		/// </summary>
		public override void Delete()
		{
			base.Delete();
			_runtimeRootTransform = null;
		}

		/// <summary>
		/// The orientation is recomputed only when the root actually changes.
		/// </summary>
		public void _SetRuntimeRootTransform(Transform rootTransform)
		{
			if(rootTransform != _runtimeRootTransform)
			{
				_runtimeRootTransform = rootTransform;
				RuntimeRootTransformChanged();
			}
		}

		/// <summary>
		/// Example: with ZoneTransformName set to Desk, a child named Desk below the root is
		/// returned. If no such child is found, or the name is empty, the root itself is returned.
		/// </summary>
		public override Transform GetSpotTransform()
		{
			if(RuntimeRootTransform == null)
			{
				Drasario.Common.Logger.LogError(GetType().Name, $"No runtime transform set for {Name}. Please check it out !");
				return null;
			}

			Transform spotRootTransform =
				ZoneTransformName != string.Empty ?
				RuntimeRootTransform.FindChildRecursively(ZoneTransformName, false) : RuntimeRootTransform;
			if(spotRootTransform == null)
			{
				spotRootTransform = RuntimeRootTransform;
			}

			return spotRootTransform;
		}

		/// <summary>
		/// HasFlag is true when every requested bit is set here. The default Everything accepts any
		/// request, and a request of zero always matches.
		/// </summary>
		public override bool MatchesUsage(EngineerPOIUsageFlags usageFlags)
		{
			return _usageFlags.HasFlag(usageFlags);
		}

		protected void RuntimeRootTransformChanged()
		{
			_runtimeZoneLocalOrientation = Quaternion.Euler(LocalRotation);
		}
	}
}
