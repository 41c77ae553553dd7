/*
 * Switches child GameObjects on and off according to a building's constructability state. Each
 * serialized rule pairs a state with a child and the active flag that child takes in that state.
 * The first ApplyConstructabilityRules call groups the rules by state and puts every child in its
 * opposite setting. Later calls undo the rules of the previous state and apply those of the new
 * one, and do nothing while the state is unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
	[Serializable]
	public class BuildingConstructabilityActivationRules
	{
		#region public
		/// <summary>
		/// Returns the live serialized list; the grouping dictionary is built from it only once, so
		/// later edits to the list are not seen.
		/// </summary>
		public List<ChildActivationRule> ActivationRules { get { return _activationRules; } }
		#endregion public

		#region finalizer

		~BuildingConstructabilityActivationRules()
		{
			if (_rulesByConstructability != null)
			{
				_rulesByConstructability = null;
			}
		}

		#endregion finalizer

		#region private

		#region utilities

		public void ApplyConstructabilityRules(BuildingConstructability buildingConstructability)
		{
			TryConstructRulesDictionary();
			// Runs on the first call whatever the state, then only when the state changes.
			if (_activeConstructability != buildingConstructability || !_activated)
			{
				if (!_activated)
				{
					_activated = true;
					UnapplyRules(ActivationRules);
				}
				List<ChildActivationRule> activeRules;
				// TryGetValue leaves the list null when no rule names that state.
				_rulesByConstructability.TryGetValue(_activeConstructability, out activeRules);
				List<ChildActivationRule> newRules;
				_rulesByConstructability.TryGetValue(buildingConstructability, out newRules);
				if (activeRules != null)
				{
					if (newRules != null)
					{
						// Works on a copy so the cached per-state list keeps all of its entries.
						activeRules = new List<ChildActivationRule>(activeRules);
						// On the first call the previous state is still the default value, so both
						// lookups can return the same list; removing the shared rules then leaves
						// nothing to undo, and those rules are only applied.
						activeRules.RemoveAll(rule => newRules.Contains(rule));
					}
					UnapplyRules(activeRules);
				}
				if (newRules != null)
				{
					ApplyRules(newRules);
				}

				_activeConstructability = buildingConstructability;
			}
		}

		private void TryConstructRulesDictionary()
		{
			if (_rulesByConstructability != null)
			{
				return;
			}
			_rulesByConstructability = new Dictionary<BuildingConstructability, List<ChildActivationRule>>();
			for (int i = 0; i < ActivationRules.Count; ++i)
			{
				ChildActivationRule rule = ActivationRules[i];
				if (!_rulesByConstructability.ContainsKey(rule.Constructability))
				{
					_rulesByConstructability.Add(rule.Constructability, new List<ChildActivationRule>());
				}
				_rulesByConstructability[rule.Constructability].Add(rule);
			}
		}

		private void ApplyRules(List<ChildActivationRule> rules)
		{
			foreach (ChildActivationRule rule in rules)
			{
				if (rule.Child != null)
				{
					rule.Child.SetActive(rule.ActiveChild);
				}
			}
		}

		/// <summary>
		/// Puts each rule's child in the opposite of its ActiveChild setting; null children are
		/// skipped.
		/// </summary>
		private void UnapplyRules(List<ChildActivationRule> rules)
		{
			foreach (ChildActivationRule rule in rules)
			{
				if (rule.Child != null)
				{
					rule.Child.SetActive(!rule.ActiveChild);
				}
			}
		}

		#endregion utilities

		private Dictionary<BuildingConstructability, List<ChildActivationRule>> _rulesByConstructability;

		[SerializeField, HideInInspector] private List<ChildActivationRule> _activationRules = new List<ChildActivationRule>();

		private BuildingConstructability _activeConstructability;
		private bool _activated;

		#endregion private

		#region serialized class

		[Serializable]
		public class ChildActivationRule
		{
			#region public

			public BuildingConstructability Constructability
			{
				get { return _constructability; }
				set { _constructability = value; }
			}
			public GameObject Child
			{
				get { return _child; }
				set { _child = value; }
			}

			public bool ActiveChild
			{
				get { return _activeChild; }
				set { _activeChild = value; }
			}

			#endregion public
			#region private

			[SerializeField, HideInInspector] private BuildingConstructability _constructability;
			[SerializeField, HideInInspector] private GameObject _child;
			/// <summary>
			/// Defaults to true, so a new rule shows its child in its state and hides it otherwise.
			/// </summary>
			[SerializeField, HideInInspector] private bool _activeChild = true;

			#endregion private
		}
		#endregion serialized class
	}
}
