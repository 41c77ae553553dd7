/*
 * Unity event-system handler for the alternative axis left action; eventData is nullable.
 */
#nullable enable

using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    public interface IAlternativeAxisLeftHandler : IEventSystemHandler
    {
        void OnAlternativeAxisLeft(BaseEventData? eventData);
    }
}
