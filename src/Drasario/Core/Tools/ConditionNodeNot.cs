/*
 * NOT node wrapping one child. It inverts the child's result, negates its priority weight and
 * passes its condition count through unchanged.
 */
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Core.Tools
{
    [MenuPath("Not")]
    public class ConditionNodeNot : IBasicConditionNode
    {
        [DtdSerializeField]
        private IConditionNode _conditionNode;

        public ConditionNodeNot() { }
        public ConditionNodeNot(IConditionNode node) => _conditionNode = node;

        public override bool Evaluate()
        {
            // With no child the node fails, whereas an empty ConditionLeaf passes.
            if (_conditionNode == null)
            {
                return false;
            }

            return !_conditionNode.Evaluate();
        }

        public override float GetPriorityWeight()
        {
            if (_conditionNode == null)
            {
                return 0.0f;
            }

            // A child weighing 2 gives -2, so a negated branch lowers priority.
            return -_conditionNode.GetPriorityWeight();
        }

        public override int ConditionCount()
        {
            if (_conditionNode == null)
            {
                return 0;
            }

            return _conditionNode.ConditionCount();
        }
    }
}
