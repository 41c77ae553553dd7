/*
 * Unity event-system handler for the alternative menu 2 action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IAlternativeMenu2Handler : IEventSystemHandler
    {
        void OnAlternativeMenu2(BaseEventData? eventData);
    }
}
