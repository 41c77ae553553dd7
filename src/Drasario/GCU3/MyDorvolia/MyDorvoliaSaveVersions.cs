/*
 * Internal byte version numbers for this save data, starting at 0.
 */
namespace Drasario.GCU3.MyDorvolia
{
    internal enum MyDorvoliaSaveVersions : byte
    {
        v0_Added = 0
    }
}
