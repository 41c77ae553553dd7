/*
 * Marker interface that adds no members to the general store login settings.
 */
namespace Drasario.StoreCommon.Epic
{
    public interface IEpicLoginSettings : IStoreLoginSettings
    {
    }
}
