/*
 * Marks a building zone whose hand-placed work spots BuildingEngineerSpots collects. On each
 * enable it hands its own transform to those spots as their root.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class EngineerWorkZone : MonoBehaviour
	{
		[SerializeField, HideInInspector]
		private WorkSpotGroup _workSpotGroup = new WorkSpotGroup();
		public WorkSpotGroup WorkSpotGroup 
		{ 
			get => _workSpotGroup;
			set => _workSpotGroup = value;
		}

		public void OnEnable()
		{
			WorkSpotGroup._SetRuntimeRootTransform(transform);
		}
	}
}
