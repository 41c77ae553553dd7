using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Drasario.Player.SceneFile;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// A contextualized menu pushes its own menu context when shown and removes it when hidden: the title
    /// screen's menu, as the title screen's menus container holds it.
    /// </summary>
    [Collection("Engine")]
    public class ContextualizedMenuTests
    {
        [Fact]
        public void ShownMenuHoldsTheTopContextUntilHidden()
        {
            Engine.Reset();
            var ui = new GameObject("UI");
            var manager = ui.AddComponent<MenuContextManager>();
            ui.AddComponent<DrasarioPlayerInputManager>();
            GameObject canvas = Obj("TitleScreenMenusContainer", null, true);
            Add(canvas, "UnityEngine.Canvas");
            var menu = (TitleScreenMenu)Drasario.Player.TitleScreen.HiddenMenu(Obj("TitleScreenMenu", canvas.transform, true), typeof(TitleScreenMenu).FullName);
            Engine.RunFrames(1);

            menu.Show();
            Engine.RunFrames(1);
            MenuContext context = manager.GetLastContext();
            Assert.IsType<TitleScreenMenuContext>(context);
            Assert.Same(menu, context.Handler);

            menu.Hide();
            Engine.RunFrames(1);
            Assert.NotSame(context, manager.GetLastContext());
        }
    }
}
