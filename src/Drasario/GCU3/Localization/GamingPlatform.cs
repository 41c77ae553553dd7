/*
 * Platform identifiers with explicit values 0 to 6; None is the last.
 */
namespace Drasario.GCU3.Localization
{
	public enum GamingPlatform
	{
		Microsoft = 0,
		Sony = 1,
		Nintendo = 2,
		Steam = 3,
		Epic = 4,
		UnityEditor = 5,
		None = 6
	}
}
