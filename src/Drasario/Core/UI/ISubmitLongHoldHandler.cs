/*
 * Unity event-system handler for a submit long hold, taking non-nullable HoldEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface ISubmitLongHoldHandler : IEventSystemHandler
    {
        void OnSubmitLongHold(HoldEventData eventData);
    }
}
