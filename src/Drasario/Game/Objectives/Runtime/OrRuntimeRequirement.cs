/*
 * OR node of a runtime requirement tree: it is satisfied when at least one child is. Register,
 * unregister, starting-value and delete calls are forwarded to each child in insertion order.
 * Delete also deletes every child, so this node owns its children and they cannot belong to
 * another tree.
 */
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Game.Objectives.Runtime
{
    /// <summary>
    /// Container containing many sub runtimerequirement
    /// Evaluates to true if one sub runtimerequirement evaluates to true
    /// </summary>
    public class OrRuntimeRequirement : IRuntimeObjectiveRequirement, IDeletable
    {
        private List<IRuntimeObjectiveRequirement> _container;

        public OrRuntimeRequirement() : base()
        {
            _container = new List<IRuntimeObjectiveRequirement>();
        }

        /// <summary>
        /// Children are evaluated in the order they are added.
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
            if(_container != null)
            {
                foreach (IRuntimeObjectiveRequirement runtimeRequirement in _container)
                {
                    runtimeRequirement.Delete();
                }
                _container.Clear();
                _container = null;
            }
        }

        public bool Evaluate()
        {
            // Stops at the first true child: with children A false, B true and C, only A and B run
            // and the result is true. An empty container gives false.
            bool result = false;
            foreach (IRuntimeObjectiveRequirement runtimeRequirement in _container)
            {
                result = result || runtimeRequirement.Evaluate();
                if (result)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every child registers, even though one satisfied child is enough for Evaluate.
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
