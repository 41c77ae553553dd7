/*
 * Abstract condition-tree node. IsEmpty is true when no leaf condition lies beneath it, whatever
 * the node's shape.
 */
using UnityEngine;

namespace Drasario.Core.Tools
{
    public abstract class IConditionNode
    {
        public abstract bool Evaluate();
        public abstract int ConditionCount();

        public virtual float GetPriorityWeight() => 0;

        public bool IsEmpty()
        {
            return ConditionCount() <= 0;
        }
    }
}
