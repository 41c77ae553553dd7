namespace Drasario.Core.UI
{
    /// <summary>
    /// Modal menus are counted through requests while non modal menus sit on a separate stack, so
    /// each change names which of them it alters.
    /// </summary>
    public enum MenuContextFocusType
    {
        ModalSet, // update menu modal request count, menu may be arbitrarily added or removed from stack without sending changed signal(s)
        PushNonModal, // add non modal menu on top of the stack
        PushFirstLevelContext, // add non modal first level menu on top of the stack
        PopModal, // remove modal menu from modal request stack
        PopNonModal, // remove non modal menu from infra stack and not reference
        SwitchBranch // update reference stack for menu(s) "around" current one
    }
}
