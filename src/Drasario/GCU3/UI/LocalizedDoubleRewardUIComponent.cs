/*
 * Picks localized text for a double reward from a table set in the inspector. InitializeData
 * stores the value, then scans the entries in list order. Each check applies the configured
 * comparison with the reward on the left and the entry's value on the right. The first matching
 * entry's identifier is set on the text; if none matches, the text is left unchanged.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.Core.Tools;
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class LocalizedDoubleRewardUIComponent : IRewardUIComponent<double>
    {
        [SerializeField]
        private LocalizedTextMeshPro _localizedTextMeshPro;

        [HeaderAttribute("Comparison entries")]
        [SerializeField]
        private ComparisonOperator _comparisonOperator = ComparisonOperator.GreaterOrEqual;

        [SerializeField]
        private List<LocalizedTextDoubleTableEntry> _localizedTextDoubleTable;

        public override void InitializeData(double rewardData)
        {
            base.InitializeData(rewardData);

            // Order decides the result. With GreaterOrEqual and entries 1000, 500, 0, a reward of
            // 750 fails 1000, matches 500 and takes that entry's text. Listed as 0, 500, 1000, the
            // 0 entry would match every non-negative reward.
            if (TryGetFirstLocalizedEntryMatch(rewardData, out LocalizedString firstLocalizedEntryMatch))
            {
                _localizedTextMeshPro.SetUniqueId(firstLocalizedEntryMatch.Identifier);
            }
        }

        private bool TryGetFirstLocalizedEntryMatch(double doubleValue, out LocalizedString localizedString)
        {
            foreach (LocalizedTextDoubleTableEntry localizedTextDoubleTableEntry in _localizedTextDoubleTable)
            {
                if (EvaluateOperator(doubleValue, localizedTextDoubleTableEntry.DoubleValue))
                {
                    localizedString = localizedTextDoubleTableEntry.LocalizedString;
                    return true;
                }
            }

            localizedString = null;
            return false;
        }
        private bool EvaluateOperator(double leftValue, double rightValue)
        {
            switch (_comparisonOperator)
            {
                case ComparisonOperator.Less:
                    return leftValue < rightValue;
                case ComparisonOperator.LessOrEqual:
                    return leftValue <= rightValue;
                // Equal and NotEqual compare doubles exactly, with no tolerance.
                case ComparisonOperator.Equal:
                    return leftValue == rightValue;
                case ComparisonOperator.GreaterOrEqual:
                    return leftValue >= rightValue;
                case ComparisonOperator.Greater:
                    return leftValue > rightValue;
                case ComparisonOperator.NotEqual:
                    return leftValue != rightValue;
                // An unhandled operator logs an error and counts as no match, so no entry is ever
                // chosen.
                default:
                    IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"{_comparisonOperator} is not a handled Comparaison Operator");
                    return false;
            }
        }

        /// <summary>
        /// Serializable so that Unity can show and store the table entries in the inspector.
        /// </summary>
        [System.Serializable]
        private struct LocalizedTextDoubleTableEntry
        {
            public double DoubleValue;
            public LocalizedString LocalizedString;
        }
    }
}
