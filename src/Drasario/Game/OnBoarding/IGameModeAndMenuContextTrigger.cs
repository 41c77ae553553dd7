/*
 * Game-mode trigger base, typed by a menu context, that adds no members of its own.
 */
using Drasario.Core.UI;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGameModeAndMenuContextTrigger<t_menuContext> : IGameModeContextTrigger
        where t_menuContext : MenuContext
    {
    }
}
