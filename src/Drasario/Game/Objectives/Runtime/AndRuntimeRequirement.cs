/*
 * AND node of a runtime requirement tree whose root an IObjective holds: it is satisfied only when
 * all of its children are. Register, unregister, starting-value and delete calls are forwarded to
 * each child in the order they were added. Delete also deletes every child, so this node owns its
 * children and they cannot belong to another tree.
 */
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Game.Objectives.Runtime
{
    /// <summary>
    /// Container containing many sub runtimerequirement
    /// Evaluates to true if all sub runtimerequirement evaluate to true
    /// </summary>
    public class AndRuntimeRequirement : IRuntimeObjectiveRequirement, IDeletable
    {
        private List<IRuntimeObjectiveRequirement> _container;

        public AndRuntimeRequirement() : base()
        {
            _container = new List<IRuntimeObjectiveRequirement>();
        }

        /// <summary>
        /// Children are evaluated and notified in the order they are added here.
        /// </summary>
        public void AddRuntimeRequirement(IRuntimeObjectiveRequirement requirement)
        {
            _container.Add(requirement);
        }

        /// <summary>
        /// Once the container is null, none of the other members can be called.
        /// </summary>
        public void Delete()
        {
            if (_container != null)
            {
                foreach (IRuntimeObjectiveRequirement runtimeRequirement in _container)
                {
                    runtimeRequirement.Delete();
                }
                _container.Clear();
                _container = null;
            }
        }

        /// <summary>
        /// And operator for evaluation of requirements condition
        /// </summary>
        public bool Evaluate()
        {
            // Stops at the first false child, so later children are not evaluated: with children A
            // true, B false and C, only A and B run and the result is false. An empty container
            // gives true.
            bool result = true;
            foreach (IRuntimeObjectiveRequirement runtimeRequirement in _container)
            {
                result = result && runtimeRequirement.Evaluate();
                if (!result)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Children may be composite nodes, so registration reaches every leaf of the subtree.
        /// </summary>
        public void RegisterToEvents()
        {
            foreach (IRuntimeObjectiveRequirement runtimeRequirement in _container)
            {
                runtimeRequirement.RegisterToEvents();
            }
        }

        public void UnregisterFromEvents()
        {
            foreach (IRuntimeObjectiveRequirement runtimeRequirement in _container)
            {
                runtimeRequirement.UnregisterFromEvents();
            }
        }
        public void RetrieveStartingValues()
        {
            foreach (IRuntimeObjectiveRequirement runtimeRequirement in _container)
            {
                runtimeRequirement.RetrieveStartingValues();
            }
        }
    }
}
