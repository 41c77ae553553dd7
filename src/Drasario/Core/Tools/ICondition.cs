/*
 * Abstract leaf check of the condition tree. Its weight defaults to 0 and its text form to the
 * runtime type name.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core.Tools
{
    public abstract class ICondition
    {
        public abstract bool Evaluate();

        public virtual float GetPriorityWeight() { return 0.0f; }

        public override string ToString() => GetType().Name;
    }
}
