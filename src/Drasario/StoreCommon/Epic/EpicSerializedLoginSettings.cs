/*
 * Empty class whose only role is implementing the Epic login settings interface.
 */
using Drasario.StoreCommon.Epic;

namespace Drasario.StoreCommon.Epic
{
    public class EpicSerializedLoginSettings : IEpicLoginSettings
    {
    }
}
