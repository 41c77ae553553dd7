/*
 * Unity event-system handler for the end of a submit hold, taking non-nullable HoldEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IEndSubmitHoldHandler : IEventSystemHandler
    {
        void OnEndSubmitHold(HoldEventData eventData);
    }
}
