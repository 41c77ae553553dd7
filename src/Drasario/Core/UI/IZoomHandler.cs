/*
 * Unity event-system handler for zoom, taking non-nullable AxisEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IZoomHandler : IEventSystemHandler
    {
        void OnZoom(AxisEventData eventData);
    }
}
