using Drasario.CoreUI.Popup;
using UnityEngine.EventSystems;

namespace Drasario.Core.UI
{
    /// <summary>
    /// Popup menu context that uses the back input action and forwards the cancel action
    /// to the popup of its handler.
    /// </summary>
    public class CancellablePopupContext : IPopupMenuContext
    {
        public CancellablePopupContext(BaseUIHandler handler, MenuContext ownerContext = null, bool isPopupGameDriven = false)
            : base(handler, ownerContext, isPopupGameDriven)
        {
            // Subscribes to the back action so cancel reaches the popup before the base handling.
            IsUsingBack = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            IPopup popup = Handler?.GetComponent<IPopup>();
            if ( popup != null )
            {
                popup.OnCancel();
            }
            
            base._OnCancel( eventData );
        }
    }
    
    /// <summary>
    /// Base menu context for popups. It is modal and game driven only when the popup is game driven.
    /// </summary>
    public abstract class IPopupMenuContext : MenuContext
    {
        public IPopupMenuContext(BaseUIHandler handler, MenuContext ownerContext = null, bool isPopupGameDriven = false)
            : base(handler, ownerContext, 0, 0)
        {
            // Modal and game driven only when the popup is game driven; otherwise underlying menus
            // keep their modal behaviour.
            _IsModal = isPopupGameDriven;
            IsGameDriven = isPopupGameDriven;
        }
    }
    
    /// <summary>
    /// Popup menu context that does not handle the back input action.
    /// </summary>
    public class NotCancellablePopupContext : IPopupMenuContext
    {
        public NotCancellablePopupContext(BaseUIHandler handler, MenuContext ownerContext = null, bool isPopupGameDriven = false)
            : base(handler, ownerContext, isPopupGameDriven){}
    }
}
