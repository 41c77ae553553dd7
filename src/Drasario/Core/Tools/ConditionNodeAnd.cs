/*
 * AND node of the condition tree. It passes only when every child passes, and it sums both child
 * priority weights and child condition counts. An empty list passes, weighs 0 and counts 0.
 */
using System.Collections.Generic;
using Drasario.Common;
using JetBrains.Annotations;
using Drasario.Serialization;

namespace Drasario.Core.Tools
{
    [MenuPath("And")]
    public class ConditionNodeAnd : IBasicConditionNode
    {
        [UsedImplicitly][DtdSerializeField]
        private List<IConditionNode> _nodeList = new List<IConditionNode>();
        /// <summary>
        /// Exposes the stored list itself, so edits through it change this node.
        /// </summary>
        public List<IConditionNode> NodeList => _nodeList;

        public ConditionNodeAnd() { }
        public ConditionNodeAnd(List<IConditionNode> nodeList) => _nodeList = nodeList;

        public override bool Evaluate()
        {
            // Stops at the first failing child; children after it are not evaluated.
            for (int i = 0, iCount = _nodeList.Count; i < iCount; i++)
            {
                if (!_nodeList[i].Evaluate())
                {
                    return false;
                }
            }
            return true;
        }

        public override float GetPriorityWeight()
        {
            var weight = 0.0f;
            // Weights add up; for example, children weighing 1.5 and 2 give 3.5.
            for (int i = 0, iCount = _nodeList.Count; i < iCount; i++)
            {
                weight += _nodeList[i].GetPriorityWeight();
            }
            return weight;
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
