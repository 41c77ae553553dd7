using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop {
    /// <summary>
    /// Defines a list of rules to make GameobjectsActive or not while using ApplyUpgradabilityRules()
    /// </summary>
    [System.Serializable]
    public class BuildingUpgradabilityActivationRules {

        /// <summary>
        /// The list of the rules to apply. Can be fetched and modified.
        /// </summary>
        /// <remarks>
        /// It doesn't force reapplication of ApplyUpgradabilityRules() with currently active upgradability, you have to manually call it.
        /// </remarks>
        public List<ChildActivationRule> ActivationRules => _activationRules;

        /// <summary>
        /// Links one child object to the active state it should take under one upgradability.
        /// </summary>
        [System.Serializable]
        public class ChildActivationRule {
            [SerializeField, HideInInspector]
            private BuildingUpgradability _upgradability;

            public BuildingUpgradability Upgradability {
                get => _upgradability;
                set => _upgradability = value;
            }

            public GameObject Child {
                get => _child;
                set => _child = value;
            }

            [SerializeField, HideInInspector]
            private GameObject _child;


            /// <summary>
            /// Whether the child should be active or not when the rule is applied.
            /// </summary>
            /// <remarks>
            /// Value is applied when ApplyUpgradabilityRule() is used with the corresponding active upgradability
            /// </remarks>
            public bool ActiveChild {
                get => _activeChild;
                set => _activeChild = value;
            }

            [SerializeField, HideInInspector]
            private bool _activeChild = true;
        }

        [SerializeField, HideInInspector]
        private List<ChildActivationRule> _activationRules = new List<ChildActivationRule>();

        /// <summary>
        /// Cache changed rules from list to dictionnary
        /// </summary>
        /// <remarks>
        /// Generated automatically on each call of ApplyUpgradabilityRules()
        /// </remarks>
        private Dictionary<BuildingUpgradability, List<ChildActivationRule>> _rulesByUpgradability;


        /// <summary>
        /// cache of the last applied upgradability
        /// </summary>
        private BuildingUpgradability _activeUpgradability;
        /// <summary>
        /// False until the first apply, forcing the initial pass even when the requested
        /// upgradability equals the default cached one.
        /// </summary>
        private bool _activated;

        /// <summary>
        /// Releasing the dictionary here has no visible effect beyond dropping the reference.
        /// </summary>
        ~BuildingUpgradabilityActivationRules() {
            if (_rulesByUpgradability != null) {
                _rulesByUpgradability = null;
            }
        }


        /// <summary>
        /// Apply active GameObject setting regarding defined rules
        /// </summary>
        /// <param name="buildingUpgradability">Status of the building</param>
        public void ApplyUpgradabilityRules(BuildingUpgradability buildingUpgradability) {
            _rulesByUpgradability = null;
            TryConstructRulesDictionary();
            // Repeated calls with the same upgradability do nothing after the first.
            if (_activeUpgradability != buildingUpgradability || !_activated) {

                // Every ruled child is first put in the opposite of its rule's state, so children
                // whose rules do not match the new upgradability start in that state.
                if (!_activated) {
                    _activated = true;
                    //On first run, UnapplyRules will need this initial state       
                    UnapplyRules(ActivationRules);
                }

                List<ChildActivationRule> previousParticularRules;
                // On the first run _activeUpgradability is the enum default, so rules registered
                // under that value are undone a second time, which is harmless.
                _rulesByUpgradability.TryGetValue(_activeUpgradability, out previousParticularRules);

                List<ChildActivationRule> newRules;
                _rulesByUpgradability.TryGetValue(buildingUpgradability, out newRules);


                if (previousParticularRules != null) {
                    if (newRules != null) {
                        //remove rules which are also in the new ruleset from the previous one
                        previousParticularRules = previousParticularRules.FindAll((rule) => { return !newRules.Contains(rule); });
                    }
                    UnapplyRules(previousParticularRules);
                }

                if (newRules != null) {
                    //Apply active rules
                    ApplyRules(newRules);
                }
                // Cached only after applying, so the next call can undo exactly these rules.
                _activeUpgradability = buildingUpgradability;
            }
        }


        /// <summary>
        /// If rulesDictionnary is null, generate it and fill it from Activation rule list 
        /// </summary>
        private void TryConstructRulesDictionary() {
            // Rebuilt on each apply, so later edits to ActivationRules are picked up.
            if (_rulesByUpgradability != null) {
                return;
            }
            _rulesByUpgradability = new Dictionary<BuildingUpgradability, List<ChildActivationRule>>();
            for (int i = 0; i < ActivationRules.Count; i++) {
                ChildActivationRule rule = ActivationRules[i];

                // Several rules may share one upgradability; they are grouped in list order.
                if (!_rulesByUpgradability.ContainsKey(rule.Upgradability)) {
                    _rulesByUpgradability.Add(rule.Upgradability, new List<ChildActivationRule>());
                }
                _rulesByUpgradability[rule.Upgradability].Add(rule);
            }
        }

        ///<summary>
        /// Applies activation rules to  children
        /// </summary>
        /// <param name="rules">rules to be applied</param>
        private void ApplyRules(List<ChildActivationRule> rules) {
            foreach (var rule in rules) {
                if (rule.Child != null) {
                    rule.Child.SetActive(rule.ActiveChild);
                }
            }
        }

        ///<summary>
        /// Applies opposite actiation rules to children
        /// </summary>
        /// <param name="rules">rules to be unapplied</param>
        private void UnapplyRules(List<ChildActivationRule> rules) {
            foreach (var rule in rules) {
                if (rule.Child != null) {
                    // Unapplying sets the opposite state rather than restoring any earlier state.
                    rule.Child.SetActive(!rule.ActiveChild);
                }
            }
        }
    }
}
