/*
 * Byte version numbers for analytics save data, starting at 0.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3AnalyticsSaveVersions : byte
    {
        v0_Added = 0
    }
}
