/*
 * Unity event-system handler for tab move, taking non-nullable AxisEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface ITabMoveHandler : IEventSystemHandler
    {
        void OnTabMove(AxisEventData eventData);
    }
}
