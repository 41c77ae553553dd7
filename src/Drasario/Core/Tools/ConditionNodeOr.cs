/*
 * OR node of the condition tree. It passes when any child passes, takes the largest child weight
 * as its own and sums child condition counts.
 */
using System.Collections.Generic;
using Drasario.Common;
using JetBrains.Annotations;
using Drasario.Serialization;

namespace Drasario.Core.Tools
{
    [MenuPath("Or")]
    public class ConditionNodeOr : IBasicConditionNode
    {
        [UsedImplicitly][DtdSerializeField]
        private List<IConditionNode> _nodeList = new List<IConditionNode>();
        public List<IConditionNode> NodeList => _nodeList;

        public override bool Evaluate()
        {
            int conditionCount = _nodeList.Count;

            // An empty list passes, as in ConditionNodeAnd, so an unfilled OR does not block.
            if (conditionCount <= 0)
            {
                return true;
            }

            // Returns at the first passing child; later children are not evaluated.
            for (int i = 0; i < conditionCount; ++i)
            {
                if (_nodeList[i].Evaluate())
                {
                    return true;
                }
            }
            return false;
        }

        public override float GetPriorityWeight()
        {
            int conditionCount = _nodeList.Count;

            if (conditionCount <= 0)
            {
                // No children weigh 0 rather than float.MinValue.
                return 0;
            }

            // Starting from float.MinValue lets negative weights win; for example, children
            // weighing -2 and -5 give -2.
            var maxWeight = float.MinValue;

            for (int i = 0; i < conditionCount; ++i)
            {
                var weight = _nodeList[i].GetPriorityWeight();
                if (weight > maxWeight)
                {
                    maxWeight = weight;
                }
            }

            return maxWeight;
        }

        public override int ConditionCount()
        {
            var conditionCount = 0;
            for (int i = 0, iCount = _nodeList.Count; i < iCount; i++)
            {
                conditionCount += _nodeList[i].ConditionCount();
            }
            return conditionCount;
        }
    }
}
