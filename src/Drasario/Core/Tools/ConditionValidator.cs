/*
 * Holds the serialized root of a condition tree and forwards evaluation, counting and weighting to
 * it. With no root it passes, counts 0 and weighs 0.
 */
using Drasario.Serialization;

namespace Drasario.Core.Tools
{
    public class ConditionValidator
    {
        [DtdSerializeField]
        private IConditionNode _conditionsRoot;

        public ConditionValidator() { }
        public ConditionValidator(IConditionNode conditionsRoot) => _conditionsRoot = conditionsRoot;

        // Methods ===============================================================================
        public bool Evaluate()
        {
            if (_conditionsRoot == null)
            {
                return true;
            }

            return _conditionsRoot.Evaluate();
        }

        public int ConditionCount()
        {
            if (_conditionsRoot == null)
            {
                return 0;
            }

            return _conditionsRoot.ConditionCount();
        }

        /// <summary>
        /// Counts leaves, not nodes, so a root that is a childless And or Or node still reports
        /// empty.
        /// </summary>
        public bool IsEmpty()
        {
            return ConditionCount() <= 0;
        }


        /// <summary>
        /// Virtual, so a subclass may replace the weight taken from the root.
        /// </summary>
        public virtual float GetPriorityWeight()
        {
            if (_conditionsRoot == null)
            {
                return 0.0f;
            }

            return _conditionsRoot.GetPriorityWeight();
        }
    }
}
