/*
 * Names two curve interpolation kinds: Hermite and Bezier.
 */
namespace Drasario.DOTS
{
	public enum AnimationCurveType
	{
		Hermite,
		Bezier,
	}
}
