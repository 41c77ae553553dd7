/*
 * Weight units, metric first, then imperial; Tonne and Ton are separate members.
 */
namespace Drasario.Core
{
	public enum WeightUnit
	{
		Milligram,
		Gram,
		Kilogram,
		Tonne,
		Ounce,
		Pound,
		Ton,
	}
}
