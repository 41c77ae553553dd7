// The credits menu's prefab (CreditsMenu), built in code as the prefab file would hold it: the menu on a full
// screen scroll view (its viewport, the content that it scrolls and the text stretched over the content, whose
// height the menu compares with the text's own), and the credits settings that it writes the text from: the
// title, this team's company with its departments, categories, jobs and people, one tags entry per level of that
// hierarchy, and the closing line. Art is blank.
using UnityEngine;
using UnityEngine.UI;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Menus
{
    public static class Credits
    {
        public static void Build(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            ((RectTransform)root.transform).sizeDelta = new Vector2(1920, 1080);
            GameObject viewport = Stretched("Viewport", root);
            GameObject content = Stretched("Content", viewport);
            Component text = Add(Stretched("Text", content), "TMPro.TextMeshProUGUI", ("m_fontSize", 48f));
            Component scrollRect = Add(root, "UnityEngine.UI.ScrollRect", ("m_Content", content.transform), ("m_Viewport", viewport.transform), ("m_Horizontal", false));
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.Game.Credits.CreditsMenu",
                ("_settings", Settings()), ("_scrollRect", scrollRect), ("_contentRect", content.transform), ("_text", text), ("_animationSpeed", 0.02f));
        }

        /// <summary>An object under the parent whose rect fills the parent's.</summary>
        private static GameObject Stretched(string name, GameObject parent)
        {
            GameObject child = Obj(name, parent.transform, true);
            var rect = (RectTransform)child.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return child;
        }

        private static ScriptableObject Settings() => Asset("Drasario.GCU3.Game.Credits.CreditsSettings",
            ("_mainTitle", "<size=150%><b>DRASARIO</b></size>"),
            ("_companies", new object[]
            {
                F(("_name", "Drasario"), ("_innerEntries", new object[]
                {
                    F(("_name", "Development"), ("_innerEntries", new object[]
                    {
                        Category("Game", ("Programming", "The Drasario developers"), ("Game design", "The Drasario designers"), ("Tracks and vehicles", "The Drasario designers")),
                        Category("Port", ("Engine stand-ins", "The Drasario developers"), ("Player and tests", "The Drasario developers")),
                    })),
                    F(("_name", "Production"), ("_innerEntries", new object[]
                    {
                        Category("Art and sound", ("Art", "The Drasario artists"), ("Sound", "The Drasario sound designers")),
                        Category("Quality", ("Testing", "The Drasario testers"), ("Localization", "The Drasario translators")),
                    })),
                })),
            }),
            ("_hierarchyLevelsTagsList", new object[]
            {
                Tags("<size=130%><b>", "</b></size>"), // company
                Tags("<b>", "</b>"),                    // department
                Tags("<i>", "</i>"),                    // category
                Tags("<size=80%>", "</size>"),          // job
                Tags("", ""),                           // employee
            }),
            ("_bottomTexts", new object[] { "Thank you for playing." }),
            ("_bottomTextsTags", Tags("<b>", "</b>")));

        private static Fields Category(string name, params (string job, string people)[] jobs)
        {
            var entries = new object[jobs.Length];
            for (int i = 0; i < jobs.Length; i++)
            {
                entries[i] = F(("_name", jobs[i].job), ("_innerEntries", new object[] { F(("_name", jobs[i].people)) }));
            }
            return F(("_name", name), ("_innerEntries", entries));
        }

        private static Fields Tags(string opening, string closing) => F(("_openingTags", opening), ("_closingTags", closing));
    }
}
