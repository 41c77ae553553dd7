/*
 * Serialized requirement node holding an ordered list of child requirements. It turns the children
 * into one runtime And requirement and passes visitors through the tree, this node before its
 * children.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Objectives.Runtime;
using Drasario.Serialization;

namespace Drasario.Game.Objectives.Requirements
{
    /// <summary>
    /// Met when every child is met; builds an <see cref="AndRuntimeRequirement"/> over the children's
    /// runtime requirements.
    /// </summary>
    [MenuPath("And")]
    public class RequirementNodeAnd : IObjectiveRequirement
    {
        /// <summary>
        /// Starts as an empty list, so a node saved without children still iterates. It then yields
        /// a runtime requirement with no children.
        /// </summary>
        [DtdSerializeField]
        private List<IObjectiveRequirement> _nodeList = new List<IObjectiveRequirement>();

        public override IRuntimeObjectiveRequirement CreateRuntimeRequirementForObjective(IObjective objective)
        {
            var runtimeRequirement = new AndRuntimeRequirement();
            foreach (IObjectiveRequirement node in _nodeList)
            {
                // Each child builds its runtime requirement for the same objective, so nested And
                // and Or nodes recurse down the whole tree.
                runtimeRequirement.AddRuntimeRequirement(node.CreateRuntimeRequirementForObjective(objective));
            }
            return runtimeRequirement;
        }

        public override void AcceptVisitor(IRequirementVisitor visitor)
        {
            // Pre-order walk: the visitor meets this node first, then each child hands the visitor
            // on to its own children.
            visitor.Visit(this);
            foreach (IObjectiveRequirement node in _nodeList)
            {
                node.AcceptVisitor(visitor);
            }
        }
    }
}
