/*
 * Unity event-system handler for the start of a submit hold, taking non-nullable HoldEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IBeginSubmitHoldHandler : IEventSystemHandler
    {
        void OnBeginSubmitHold(HoldEventData eventData);
    }
}
