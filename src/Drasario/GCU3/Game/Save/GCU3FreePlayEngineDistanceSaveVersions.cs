/*
 * Byte version numbers for free-play engine distance save data, from 0.
 */
namespace Drasario.GCU3.Game.Save
{
	public enum GCU3FreePlayEngineDistanceSaveVersions : byte
	{
		v0_Added = 0
	}
}
