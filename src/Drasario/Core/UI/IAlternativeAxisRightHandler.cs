/*
 * Unity event-system handler for the alternative axis right action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IAlternativeAxisRightHandler : IEventSystemHandler
    {
        void OnAlternativeAxisRight(BaseEventData? eventData);
    }
}
