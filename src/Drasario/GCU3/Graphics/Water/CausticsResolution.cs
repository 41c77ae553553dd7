/*
 * Caustics resolution choices; each member's integer value equals the size in its name.
 */
namespace Drasario.GCU3.Graphics.Water
{
	public enum CausticsResolution
	{
		Low_512 = 512,
		Medium_1024 = 1024,
		High_2048 = 2048
    }
}
