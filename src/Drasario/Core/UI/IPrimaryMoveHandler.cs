/*
 * Unity event-system handler for primary move, taking non-nullable AxisEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IPrimaryMoveHandler : IEventSystemHandler
    {
        void OnPrimaryMove(AxisEventData eventData);
    }
}
