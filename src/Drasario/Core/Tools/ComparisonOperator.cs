/*
 * Lists six comparison operators; Less is zero, the default.
 */
namespace Drasario.Core.Tools
{
	public enum ComparisonOperator
	{
		Less,
		LessOrEqual,
		Equal,
		GreaterOrEqual,
		Greater,
		NotEqual,
	}
}
