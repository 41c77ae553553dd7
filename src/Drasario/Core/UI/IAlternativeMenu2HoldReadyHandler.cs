/*
 * Unity event-system handler for the alternative menu 2 hold-ready event, taking non-nullable
 * HoldEventData.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IAlternativeMenu2HoldReadyHandler : IEventSystemHandler
    {
        void OnAlternativeMenu2HoldReady(HoldEventData eventData);
    }
}
