/*
 * Unity event-system handler for the menu action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IMenuHandler : IEventSystemHandler
    {
        void OnMenu(BaseEventData? eventData);
    }
}
