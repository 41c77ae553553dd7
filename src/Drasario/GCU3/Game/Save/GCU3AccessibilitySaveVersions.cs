/*
 * Byte version numbers for accessibility save data, starting at 0.
 */
namespace Drasario.GCU3.Game.Save
{
	public enum GCU3AccessibilitySaveVersions : byte
	{
		v0_Added = 0
	}
}
