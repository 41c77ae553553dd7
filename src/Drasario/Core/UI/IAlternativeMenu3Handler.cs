/*
 * Unity event-system handler for the alternative menu 3 action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IAlternativeMenu3Handler : IEventSystemHandler
    {
        void OnAlternativeMenu3(BaseEventData? eventData);
    }
}
