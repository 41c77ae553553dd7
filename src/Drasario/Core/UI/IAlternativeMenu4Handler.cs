/*
 * Unity event-system handler for the alternative menu 4 action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IAlternativeMenu4Handler : IEventSystemHandler
    {
        void OnAlternativeMenu4(BaseEventData? eventData);
    }
}
