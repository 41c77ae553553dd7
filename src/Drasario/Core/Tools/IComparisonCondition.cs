/*
 * Base for leaf conditions built on a comparison. A subclass supplies a CompareTo-style result
 * (negative, zero or positive) through TryComputeComparison, and Evaluate tests that result with
 * the serialized operator, which defaults to Equal. ToString builds a readable form from
 * TargetName, the operator symbol and Target.
 */
using Drasario.Serialization;

namespace Drasario.Core.Tools
{
    public abstract class IComparisonCondition : ICondition
    {
        [DtdSerializeField]
        private ComparisonOperator _operator = ComparisonOperator.Equal;

        protected static readonly int ERROR_VALUE = int.MaxValue;

        protected abstract string TargetName { get; }
        protected abstract object Target { get; }

        /// <summary>
        /// Returns false when no result can be computed, in which case comparisonResult is not
        /// read.
        /// </summary>
        protected abstract bool TryComputeComparison(out int comparisonResult);

        // Methods ===============================================================================
        public override bool Evaluate()
        {
            // A failed comparison fails the condition for every operator, NotEqual included.
            if (!TryComputeComparison(out int comparisonResult))
            {
                return false;
            }

            // Only the sign of the result matters. For example, -1 passes Less, LessOrEqual and
            // NotEqual and fails the other three. An operator value outside these six fails.
            switch (_operator)
            {
                case ComparisonOperator.Less:
                    return comparisonResult < 0;
                case ComparisonOperator.LessOrEqual:
                    return comparisonResult <= 0;
                case ComparisonOperator.Equal:
                    return comparisonResult == 0;
                case ComparisonOperator.GreaterOrEqual:
                    return comparisonResult >= 0;
                case ComparisonOperator.Greater:
                    return comparisonResult > 0;
                case ComparisonOperator.NotEqual:
                    return comparisonResult != 0;
                default:
                    return false;
            }
        }

        public override string ToString()
        {
            return TargetName + ComputeOperatorString() + Target.ToString();
        }

        private string ComputeOperatorString()
        {
            switch (_operator)
            {
                case ComparisonOperator.Less:           return " < ";
                case ComparisonOperator.LessOrEqual:    return " ≤ ";
                case ComparisonOperator.Equal:          return " = ";
                case ComparisonOperator.GreaterOrEqual: return " ≥ ";
                case ComparisonOperator.Greater:        return " > ";
                case ComparisonOperator.NotEqual:       return " ≠ ";
                // An unknown operator prints a single space between name and target.
                default:                                return " ";
            }
        }
    }
}
