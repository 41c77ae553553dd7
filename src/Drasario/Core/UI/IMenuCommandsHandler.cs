using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    /// <summary>
    /// The menu commands both a UI handler and its menu context answer; the handler passes each on
    /// to its context.
    /// </summary>
    public interface IMenuCommandsHandler
    {
        void OnCancel(BaseEventData eventData);
        void OnSubmit(BaseEventData eventData);
        void OnMenu(BaseEventData eventData);
        void OnBackMenu(BaseEventData eventData);
        void OnInteract(BaseEventData eventData);
        void OnEscape(BaseEventData eventData);
        void OnPrimaryMove(AxisEventData eventData);
        void OnSecondaryMove(AxisEventData eventData);
    }
}
