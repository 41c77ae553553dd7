/*
 * Unity event-system handler for the pause action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IPauseHandler : IEventSystemHandler
    {
        void OnPause(BaseEventData? eventData);
    }
}
