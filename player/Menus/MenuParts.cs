// The parts that menu prefabs hold, built in code as the prefab file would hold them: buttons whose click is a
// persistent call to the menu's method (bound in the inspector), their labels, sliders with their value texts,
// and explicit navigation between the selectables of a column (the art is blank, so there is no layout to
// navigate by).
using UnityEngine;
using UnityEngine.UI;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Menus
{
    public static class MenuParts
    {
        /// <summary>A text under the parent, holding its text as the prefab sets it.</summary>
        public static Component Text(GameObject parent, string name, string text) =>
            Add(Obj(name, parent.transform, true), "TMPro.TextMeshProUGUI", ("m_text", text));

        /// <summary>A button under the parent, with its label, whose click calls the target's method.</summary>
        public static Button Button(GameObject parent, string name, string label, Component target, string method)
        {
            GameObject button = Obj(name, parent.transform, true);
            Text(button, "Label", label);
            return (Button)Add(button, "UnityEngine.UI.Button", ("m_OnClick", Click(target, method)));
        }

        /// <summary>A click event (a button's onClick) holding one persistent call: the target's method, with no argument.</summary>
        public static Fields Click(Component target, string method) =>
            F(("m_PersistentCalls", F(("m_Calls", new[] { F(("m_Target", target), ("m_MethodName", method), ("m_Mode", "Void")) }))));

        /// <summary>A list's pages' pips and title, moved from under it to beside it, first (enabled before it, so the pips' first
        /// selection, with no page yet, reaches no list).</summary>
        public static void PipsFirst(Component list)
        {
            Transform pips = ((Component)Get(list, "_titledPipsGroup")).transform;
            pips.SetParent(list.transform.parent, false);
            pips.SetSiblingIndex(0);
        }

        /// <summary>Up and down go from each selectable to the next of the column (and around).</summary>
        public static void Column(params Selectable[] column)
        {
            for (int i = 0; i < column.Length; i++)
            {
                Set(column[i], ("m_Navigation", F(("m_Mode", "Explicit"), ("m_WrapAround", true),
                    ("m_SelectOnUp", column[(i + column.Length - 1) % column.Length]), ("m_SelectOnDown", column[(i + 1) % column.Length]))));
            }
        }
    }
}
