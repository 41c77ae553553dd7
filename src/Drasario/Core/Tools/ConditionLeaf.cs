/*
 * Condition-tree leaf that adapts one serialized ICondition to the node API. With no condition
 * set, the leaf passes, weighs 0 and counts as zero conditions, so an unset leaf neither blocks
 * nor counts.
 */
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Core.Tools
{
    [MenuPath("Condition")]
    public class ConditionLeaf : IBasicConditionNode
    {
        [DtdSerializeField]
        private ICondition _condition;

        public ConditionLeaf() { }
        public ConditionLeaf(ICondition condition) => _condition = condition;

        public override bool Evaluate()
        {
            if (_condition == null)
            {
                return true;
            }

            return _condition.Evaluate();
        }

        public override float GetPriorityWeight()
        {
            if (_condition == null)
            {
                return 0.0f;
            }

            return _condition.GetPriorityWeight();
        }

        /// <summary>
        /// Counts as one leaf only when a condition is set.
        /// </summary>
        public override int ConditionCount()
        {
            if (_condition == null)
            {
                return 0;
            }

            return 1;
        }
    }
}
