/*
 * Toggles child GameObjects to follow the phase of the nearest IBuilding among its parents.
 * Serialized rules each pair a phase with a child and the active state it should take in that
 * phase. When the building is found, the rules are grouped by phase and those for the current
 * phase are applied; each PhaseChanged event then reverts the old phase's rules and applies the
 * new ones. Disabling the component reverts the current phase's rules and detaches from the
 * building.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.GCU3.Game.PerformanceShop {
	public class BuildingStateActivator : MonoBehaviour {

		#region inner classes
		[Serializable]
		public class ChildActivationRule {
			/// <summary>
			/// Defaults to Count, which has no dictionary entry, so a rule must be given a real
			/// phase before the rules are grouped or the lookup throws.
			/// </summary>
			[SerializeField, HideInInspector]
			private BuildingPhase _buildingPhase = BuildingPhase.Count;
			[SerializeField, HideInInspector]
			private GameObject _child;
			[SerializeField, HideInInspector]
			private bool _activeChild = true;

			public BuildingPhase Phase {
				get {
					return _buildingPhase;
				}
				set {
					_buildingPhase = value;
				}
			}
			public GameObject Child {
				get {
					return _child;
				}
				set {
					_child = value;
				}
			}
			public bool ActiveChild {
				get {
					return _activeChild;
				}
				set {
					_activeChild = value;
				}
			}
		}
		#endregion inner classes

		#region fields
		[SerializeField, HideInInspector]
		private List<ChildActivationRule> _activationRules = new List<ChildActivationRule>();

		private IBuilding _building;
		private Dictionary<BuildingPhase, List<ChildActivationRule>> _rulesByPhase
																	= new Dictionary<BuildingPhase, List<ChildActivationRule>>((int)BuildingPhase.Count - 1);
		#endregion fields

		public List<ChildActivationRule> ActivationRules {
			get { return _activationRules; }
		}

		#region MonoBehaviour API
		private void OnEnable() {
			InitBuilding();
		}
		/// <summary>
		/// Called from both OnEnable and Start; the null check in InitBuilding makes the second
		/// call a no-op once a building is found.
		/// </summary>
		private void Start() {
			InitBuilding();
		}
		private void OnDisable() {
			if (_building != null) {
				_building.PhaseChanged -= OnBuildingPhaseChanged;
				// Reverting sets each governed child to the opposite of its rule's state.
				UnapplyRules(_rulesByPhase[_building.ProfilePhase]);
				_building = null;
			}
		}
		#endregion MonoBehaviour API

		#region internal callbacks
		private void InitBuilding() {
			if (_building == null) {
				_building = GetComponentInParent<IBuilding>();
				if (_building != null) {
					ConstructRulesDictionary();
					_building.PhaseChanged += OnBuildingPhaseChanged;
					ApplyRules(_rulesByPhase[_building.ProfilePhase]);
				}
			}
		}

		/// <summary>
		/// Old rules are reverted before the new ones are applied, so a child governed in both
		/// phases ends in the new phase's state.
		/// </summary>
		private void OnBuildingPhaseChanged(BuildingPhase newPhase, BuildingPhase oldPhase) {
			List<ChildActivationRule> oldRules = _rulesByPhase[oldPhase];
			List<ChildActivationRule> newRules = _rulesByPhase[newPhase];

			oldRules.RemoveAll(rule => newRules.Contains(rule));

			UnapplyRules(oldRules);
			ApplyRules(newRules);
		}
		#endregion internal callbacks

		#region internal methods
		private void ConstructRulesDictionary() {
			// Every phase value below Count gets a list, even an empty one, so a lookup by any
			// such phase finds an entry.
			for (int i = 0; i < (int)BuildingPhase.Count; ++i) {
				_rulesByPhase[(BuildingPhase)i] = new List<ChildActivationRule>();
			}
			foreach (ChildActivationRule rule in ActivationRules) {
				_rulesByPhase[rule.Phase].Add(rule);
			}
		}
		private void ApplyRules(List<ChildActivationRule> rules) {
			foreach (ChildActivationRule rule in rules) {
				if (rule.Child != null) {
					rule.Child.SetActive(rule.ActiveChild);
				}
			}
		}
		private void UnapplyRules(List<ChildActivationRule> rules) {
			foreach (ChildActivationRule rule in rules) {
				if (rule.Child != null) {
					rule.Child.SetActive(!rule.ActiveChild);
				}
			}
		}
		#endregion internal methods
	}
}
