/*
 * Switches groups of GameObjects on and off as a car-drag hover state changes. Rules are set up in
 * a serialized list and grouped by state into a dictionary on the first state change. Each
 * transition first reverses the outgoing state's rules and then applies the incoming state's
 * rules. CurrentState is updated only after both steps, so repeating a call with the same state
 * does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
	[Serializable]
	public class CarDragHoverStateActivator
	{
		/// <summary>
		/// Lookup built from _activationRules on the first SetState call that changes state. It is
		/// built only once, so rules added to ActivationRules later are not picked up.
		/// </summary>
		private Dictionary<CarDragHoverState, List<ChildActivationRule>> _rulesByState;

		[SerializeField]
		[HideInInspector]
		private List<ChildActivationRule> _activationRules = new List<ChildActivationRule>();

		/// <summary>
		/// Starts as Nothing, so the first SetState with any other state applies its rules.
		/// </summary>
		private CarDragHoverState _currentState = CarDragHoverState.Nothing;

		public List<ChildActivationRule> ActivationRules => _activationRules;

		public CarDragHoverState CurrentState => _currentState;

		~CarDragHoverStateActivator()
		{
			if (_rulesByState != null)
			{
				_rulesByState.Clear();
				_rulesByState = null;
			}
		}

		/// <summary>
		/// Example: going from state A to state B sets each of A's children to the opposite of its
		/// ActiveChild flag, then sets each of B's children to its flag. A state with no rules adds
		/// nothing on its side of the transition.
		/// </summary>
		public void SetState(CarDragHoverState currentState)
		{
			if (currentState == _currentState)
			{
				return;
			}
			List<ChildActivationRule> newRules;
			if (_rulesByState == null)
			{
				ConstructRulesDictionary();
			}
			_rulesByState.TryGetValue(_currentState, out var value);
			_rulesByState.TryGetValue(currentState, out newRules);
			if (value != null)
			{
				if (newRules != null)
				{
					// Removes from the outgoing list any rule instance that also appears in the
					// incoming list, so that rule is not reversed just before it is applied. This
					// changes the stored list for the old state.
					value.RemoveAll((ChildActivationRule rule) => newRules.Contains(rule));
				}
				UnapplyRules(value);
			}
			if (newRules != null)
			{
				ApplyRules(newRules);
			}
			// Set last, so the next call compares against this state and reverses the rules just
			// applied.
			_currentState = currentState;
		}

		private void ConstructRulesDictionary()
		{
			_rulesByState = new Dictionary<CarDragHoverState, List<ChildActivationRule>>();
			for (int i = 0; i < ActivationRules.Count; i++)
			{
				ChildActivationRule childActivationRule = ActivationRules[i];
				// Rules that share a HoverState keep the order they have in ActivationRules.
				if (!_rulesByState.ContainsKey(childActivationRule.HoverState))
				{
					_rulesByState.Add(childActivationRule.HoverState, new List<ChildActivationRule>());
				}
				_rulesByState[childActivationRule.HoverState].Add(childActivationRule);
			}
		}

		private void ApplyRules(List<ChildActivationRule> rules)
		{
			foreach (ChildActivationRule rule in rules)
			{
				// A rule without a Child is skipped completely, including its SubPanel.
				if (rule.Child != null)
				{
					bool activeChild = rule.ActiveChild;
					// The sub panel is set only when the rule turns its child on; turning a child
					// off leaves the sub panel as it was.
					if (activeChild && rule.SubPanel != null)
					{
						rule.SubPanel.SetActive(rule.ActiveSubPanelChild);
					}
					rule.Child.SetActive(activeChild);
				}
			}
		}

		/// <summary>
		/// Reversing a rule only inverts the child's flag; a sub panel changed by ApplyRules is not
		/// restored.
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

		/// <summary>
		/// One entry: the state it belongs to, the child to set and the active value to give it,
		/// plus a sub panel value used only when the child is activated.
		/// </summary>
		[Serializable]
		public class ChildActivationRule
		{
			[SerializeField]
			[HideInInspector]
			private CarDragHoverState _hoverState;

			[SerializeField]
			[HideInInspector]
			private GameObject _child;

			[SerializeField]
			[HideInInspector]
			private GameObject _subPanel;

			[SerializeField]
			[HideInInspector]
			private bool _activeChild = true;

			[SerializeField]
			[HideInInspector]
			private bool _activeSubPanelChild;

			public CarDragHoverState HoverState
			{
				get
				{
					return _hoverState;
				}
				set
				{
					_hoverState = value;
				}
			}

			public GameObject Child
			{
				get
				{
					return _child;
				}
				set
				{
					_child = value;
				}
			}

			public GameObject SubPanel
			{
				get
				{
					return _subPanel;
				}
				set
				{
					_subPanel = value;
				}
			}

			public bool ActiveChild
			{
				get
				{
					return _activeChild;
				}
				set
				{
					_activeChild = value;
				}
			}

			public bool ActiveSubPanelChild
			{
				get
				{
					return _activeSubPanelChild;
				}
				set
				{
					_activeSubPanelChild = value;
				}
			}
		}
	}
}
