/*
 * Unity event-system handler for secondary move stopping, taking non-nullable AxisEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface ISecondaryMoveStopHandler : IEventSystemHandler
    {
        void OnSecondaryMoveStop(AxisEventData eventData);
    }
}
