/*
 * Unity event-system handler for primary move stopping, taking non-nullable AxisEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IPrimaryMoveStopHandler : IEventSystemHandler
    {
        void OnPrimaryMoveStop(AxisEventData eventData);
    }
}
