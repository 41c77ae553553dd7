/*
 * Marker interface that adds no members to the general store settings.
 */
namespace Drasario.StoreCommon.Epic
{
    public interface IEpicStoreSettings : IStoreSettings
    {
    }
}
