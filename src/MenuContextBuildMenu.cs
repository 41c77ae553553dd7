/*
 * Drives the build menu from controller-style input. The constructor declares which inputs the
 * context takes. When the context is pushed, it subscribes to the input module's failed-move event
 * and the menu's tab-visibility event, may force the menu open, and selects a starting item. Each
 * time a tab becomes visible, the same selection runs again. The alternative axes step between
 * tabs, and the first alternative menu opens the selected item's info panel. Every subscription
 * made on push is undone in both OnRemove and Destroy, so the pair can run in either order.
 */
using Drasario.Core.Inputs;
using Drasario.Core.Platforms;
using Drasario.Core.UI;
using Drasario.UI;
using UnityEngine;
using UnityEngine.EventSystems;

public class MenuContextBuildMenu : MenuContext
{
    /// <summary>
    /// The combined ActionFlags are the inputs handed to the base context; the left and right
    /// alternative axes and both alternative menus are overridden below.
    /// </summary>
    public MenuContextBuildMenu(UIBuildMenu handler, MenuContext ownerContext = null)
        : base(handler, ownerContext, 
            ActionFlags.UseAlternativeAxisRight | ActionFlags.UseAlternativeAxisLeft |
            ActionFlags.UseMenu |
            ActionFlags.UseAlternativeMenu | ActionFlags.UseAlternativeMenu2 |
            ActionFlags.UseSubmit | ActionFlags.UseBack,
            OptionFlags.None)
    {
        IsUsingBack = true;
    }

    public override void Destroy()
    {
        // Removing a delegate that is not subscribed does nothing in C#, so running this after
        // OnRemove has already unsubscribed is harmless.
        UnregisterToTabChange();
        InputSystemCustomUIInputModule.Module().MoveFailedEvent -= OnFailNavigate;

        base.Destroy();
    }

    protected override void _OnCancel(BaseEventData eventData)
    {

    }

    protected override void _OnMenu(BaseEventData eventData)
    {

    }

    private void _OnPanelTabChange( UIBuildMenu.Tab tab, bool toggled )
    {
        // Only a tab turning visible reselects; hiding a tab leaves the current selection alone.
        if (toggled)
        {
            SelectItemAtTabInit();
        }
    }

    protected override void _OnAlternativeAxisRight(BaseEventData eventData)
    {
        // The as cast gives null for any other handler type, so tab stepping then does nothing.
        UIBuildMenu buildMenu = _handler as UIBuildMenu;
        if (buildMenu != null)
        {
            buildMenu.GoToNextTab();
        }
    }

    protected override void _OnAlternativeAxisLeft(BaseEventData eventData)
    {
        UIBuildMenu buildMenu = _handler as UIBuildMenu;
        if (buildMenu != null)
        {
            buildMenu.GoToPreviousTab();
        }
    }

    /// <summary>
    /// Reports no back button even though the constructor sets IsUsingBack.
    /// </summary>
    public override bool ShouldShowBackButton()
    {
        return false;
    }

    public override void OnContextPushed()
    {
        base.OnContextPushed();

        // This subscription is paired with the removals in OnRemove and Destroy.
        InputSystemCustomUIInputModule.Module().MoveFailedEvent += OnFailNavigate;

        // This runs only with a main input device present; if that device cannot open the build
        // menu itself, the menu is forced open so this context has something to drive.
        if (null != _handler && _handler is UIBuildMenu && InputManager.Instance.HasMainDevice)
        {
            UIBuildMenu buildingMenu = _handler as UIBuildMenu;

            if (buildingMenu.CanDeviceOpenBuildMenu() == false)
            {
                buildingMenu.ForceOpen();
            }
        }

        // Registration comes before the first selection, so any later tab toggle re-runs
        // SelectItemAtTabInit; the first selection is run directly here.
        RegisterToTabChange();

        SelectItemAtTabInit();
    }

    public override void OnRemove()
    {
        UnregisterToTabChange();
        InputSystemCustomUIInputModule.Module().MoveFailedEvent -= OnFailNavigate;

        // Unlike the as checks elsewhere, these casts expect the handler to be a UIBuildMenu; the
        // menu is force-closed only when it has a TouchTranslator.
        if (_handler != null && ((UIBuildMenu)_handler).TouchTranslator != null)
        {
            ((UIBuildMenu)_handler).ForceClose();
        }

        base.OnRemove();
    }

    protected override void _OnAlternativeMenu(BaseEventData eventData)
    {
        // Only a selected object that carries a UIBuildMenuItem component opens an info panel;
        // having no selection, or selecting anything else, is ignored.
        if (null != EventSystem.current && EventSystem.current.currentSelectedGameObject != null)
        {
            UIBuildMenu.UIBuildMenuItem item = EventSystem.current.currentSelectedGameObject.GetComponent<UIBuildMenu.UIBuildMenuItem>();
            if (item != null)
            {
                item.DisplayBuildingInfoPanel();
            }
        }
    }

    protected override void _OnAlternativeMenu2(BaseEventData eventData)
    {
        // Sends the second alternative menu input through the base class's public OnCancel entry
        // point.
        base.OnCancel(eventData);
    }

    // --------------------------------------------------------------
    // Private

    private void RegisterToTabChange()
    {
        if (null != _handler && _handler is UIBuildMenu)
        {
            UIBuildMenu buildMenu = _handler as UIBuildMenu;
            buildMenu.TabVisibilityChanged += _OnPanelTabChange;
        }
    }

    private void UnregisterToTabChange()
    {
        if (null != _handler && _handler is UIBuildMenu)
        {
            UIBuildMenu buildMenu = _handler as UIBuildMenu;
            buildMenu.TabVisibilityChanged -= _OnPanelTabChange;
        }
    }

    private void SelectItemAtTabInit()
    {
        if (null != _handler && _handler is UIBuildMenu)
        {
            UIBuildMenu buildMenu = _handler as UIBuildMenu;

            // The blueprint content picks its tab-start item now, while focusing that first item
            // is deferred to the next frame through the flag.
            buildMenu.BlueprintsContent.SelectItemAtTabInit();
           
            buildMenu.FocusFirstItemNextFrame = true;
            ChoseRightHelpbar(buildMenu.GetCurrentTab());
        }
    }

    private void ChoseRightHelpbar(UIBuildMenu.Tab tab)
    {
        
    }

    protected void SetupHelpBar()
    {
        // The as cast makes this a no-op when the handler is not a UIBuildMenu.
        UIBuildMenu buildMenu = _handler as UIBuildMenu;

        if (null != buildMenu)
        {
            ChoseRightHelpbar(buildMenu.GetCurrentTab());
        }
    }

    private void OnFailNavigate(MoveDirection failedDir)
    {
        // open the menu when navigation fails upward with cyclic menu navigation
        if (failedDir == MoveDirection.Up && DeviceHelper.IsCyclicMenuNavigation())
        {
            // A failed move carries no event data, so null is passed.
            OnMenu(null);
        }
    }
}
