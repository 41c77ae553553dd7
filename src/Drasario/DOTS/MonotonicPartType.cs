/*
 * Classifies a segment as undefined, decreasing, constant or increasing.
 */
namespace Drasario.DOTS
{
	public enum MonotonicPartType
	{
		UNDEFINED,
		DECREASING,
		CONSTANT,
		INCREASING
	}
}
