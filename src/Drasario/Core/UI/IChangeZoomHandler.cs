/*
 * Unity event-system handler for the change zoom action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IChangeZoomHandler : IEventSystemHandler
    {
        void OnChangeZoom(BaseEventData? eventData);
    }
}
