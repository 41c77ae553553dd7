/*
 * Declares menus that can show, hide and remove their context from a manager.
 */
using Drasario.Core.UI;

namespace Drasario.Core.UI
{
    public interface IContextualizedMenu
    {
        public void Show();
        public void Hide();
        public void RemoveMenuContextFromManager();
    }
}
