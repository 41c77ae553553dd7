/*
 * Menu context subclass that adds no behaviour; all its state lives in MenuContext.
 */
using Drasario.Core.UI;

namespace Drasario.UI.StickerEditor
{
    public class MenuContextStickerBank : MenuContext
    {
        /// <summary>
        /// Defaults: no owner context, Previous and Close actions, and no options.
        /// </summary>
        public MenuContextStickerBank(BaseUIHandler handler, MenuContext ownerContext = null, ActionFlags actionFlags = ActionFlags.Previous | ActionFlags.Close, OptionFlags optionFlags = OptionFlags.None) : base(
            handler,
            ownerContext,
            actionFlags,
            optionFlags
        )
        {

        }
    }
}
