/*
 * Names three logical operators: AND, OR and exclusive OR.
 */
namespace Drasario.Common.Text
{
    public enum CheapRegexOperator
    {
        AND,
        OR,
        XOR,
    }
}
