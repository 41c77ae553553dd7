// The screen, as text: at the end of each frame the player looks at what a screen would show, and each
// time the focused menu context, the active menus, their tabs' panels shown, the selected object or the players'
// devices change, it prints them (the selected object with its place among the items of its list; each player with
// the devices paired to it) with the texts that the menus' active text components hold (art is not drawn: only texts
// are shown).
using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public static class ScreenPrinter
    {
        private static string s_Last = "-|0"; // nothing shown yet

        public static void Start()
        {
            Engine.SetBuiltIn(typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Print);
        }

        private static void Print()
        {
            MenuContext context = MenuContextManager.HasInstance ? MenuContextManager.Instance.GetLastContext() : null;
            var menus = new List<IMenu>();
            foreach (IMenu menu in UnityEngine.Object.FindObjectsOfType<IMenu>())
            {
                if (menu.isActiveAndEnabled && menu.Enabled) menus.Add(menu);
            }
            menus.Sort((a, b) => string.CompareOrdinal(PathOf(a.transform), PathOf(b.transform)));
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;

            var players = new StringBuilder();
            foreach (PlayerInput player in PlayerInput.all)
            {
                var devices = new List<string>();
                foreach (InputDevice device in player.devices) devices.Add(device.name);
                players.Append(players.Length > 0 ? ", " : string.Empty).Append($"P{player.playerIndex + 1} ({string.Join(", ", devices)})");
            }

            var key = new StringBuilder();
            key.Append(players).Append('|');
            key.Append(context == null ? "-" : context.GetType().FullName + "@" + context.GetHashCode());
            foreach (IMenu menu in menus)
            {
                key.Append('|').Append(menu.GetInstanceID());
                // A menu's tabs: which of their panels show.
                foreach (Drasario.CoreUI.Tab tab in menu.GetComponentsInChildren<Drasario.CoreUI.Tab>(true))
                    key.Append(tab.ToggableObject != null && tab.ToggableObject.activeSelf ? '+' : '-');
            }
            key.Append('|').Append(selected == null ? 0 : selected.GetInstanceID());
            if (key.ToString() == s_Last) return;
            s_Last = key.ToString();

            var screen = new StringBuilder();
            screen.AppendLine($"screen at frame {Time.frameCount}:");
            screen.AppendLine(context == null
                ? "  menu context: none"
                : $"  menu context: {context.GetType().Name}" + (context.Handler != null ? $" on {PathOf(context.Handler.transform)}" : string.Empty));
            screen.AppendLine($"  players: {(players.Length > 0 ? players.ToString() : "none")}");
            if (selected != null) screen.AppendLine($"  selected: {PathOf(selected.transform)}{Position(selected.transform)}");
            if (menus.Count == 0) screen.AppendLine("  no menu shown");
            foreach (IMenu menu in menus)
            {
                screen.AppendLine($"  menu {menu.GetType().Name} ({PathOf(menu.transform)})");
                foreach (TMP_Text text in menu.GetComponentsInChildren<TMP_Text>(false))
                {
                    // A text inside a menu within this one is shown with that menu.
                    if (!text.isActiveAndEnabled || string.IsNullOrWhiteSpace(text.text) || text.GetComponentInParent<IMenu>() != menu) continue;
                    screen.AppendLine($"    {RelativePath(menu.transform, text.transform)}: \"{text.text.Replace("\n", "\\n")}\"");
                }
            }
            Console.Write(screen.ToString());
        }

        private static string PathOf(Transform transform)
            => transform.parent == null ? transform.name : PathOf(transform.parent) + "/" + transform.name;

        /// <summary>Which of the active objects of its name under its parent it is (a list's items share one name).</summary>
        private static string Position(Transform transform)
        {
            int index = 0, count = 0;
            for (int i = 0; transform.parent != null && i < transform.parent.childCount; i++)
            {
                Transform sibling = transform.parent.GetChild(i);
                if (sibling.name != transform.name || !sibling.gameObject.activeSelf) continue;
                count++;
                if (sibling == transform) index = count;
            }
            return count > 1 ? $" (#{index} of {count})" : string.Empty;
        }

        private static string RelativePath(Transform root, Transform transform)
            => transform == root ? "." : transform.parent == root || transform.parent == null ? transform.name : RelativePath(root, transform.parent) + "/" + transform.name;
    }
}
