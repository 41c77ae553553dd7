/*
 * Empty implementation of ISaveModuleSettings that carries no options.
 */
using Drasario.Game.Save;

namespace Drasario.GCU3.MyDorvolia
{
    public sealed class GCU3MyDorvoliaSaveModuleSettings : ISaveModuleSettings
    {
    }
}
