/*
 * Unity event-system handler for the tab previous action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface ITabPreviousHandler : IEventSystemHandler
    {
        void OnTabPrevious(BaseEventData? eventData);
    }
}
