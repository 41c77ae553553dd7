// The modal confirmation prefab (ModalConfirmMenu), built in code as the prefab file would hold it: the
// dialog box (placed at its default position, kept inside its bounding box) with the localized title and the
// yes and no buttons, whose clicks call the menu's handlers as the inspector binds them; no is selected first,
// so a hasty submit cancels. The texts are localized (LocalizedTextMeshPro on each text; the menu holds the keys of
// the title, yes and no). Art is blank.
using UnityEngine;
using UnityEngine.UI;
using static Drasario.Player.SceneFile;
using static Drasario.Player.Menus.MenuParts;

namespace Drasario.Player.Menus
{
    public static class ModalConfirm
    {
        public static void Build(GameObject root)
        {
            Component handler = Add(root, "Drasario.GCU3.UI.ModalConfirmMenu");
            GameObject bounds = Obj("ConfirmDialogBoundingBox", root.transform, true);
            GameObject position = Obj("ConfirmDialogDefaultPosition", root.transform, true);
            GameObject box = Obj("ConfirmDialogBox", root.transform, true);
            Component title = Localized(Text(box, "Title", ""));
            Button yes = Button(box, "YesButton", "", handler, "OnYesButtonPressed");
            Button no = Button(box, "NoButton", "", handler, "OnNoButtonPressed");
            Column(yes, no);
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.ModalConfirmMenu",
                ("_confirmTitleLocalizedText", title),
                ("_yesLocalizedText", Localized(yes.transform.Find("Label").gameObject)),
                ("_noLocalizedText", Localized(no.transform.Find("Label").gameObject)),
                ("_confirmTitleLocalizedString", OptionPanels.Key("COMMON_ARE_YOU_SURE")),
                ("_yesLocalizedString", OptionPanels.Key("COMMON_YES")), ("_noLocalizedTextString", OptionPanels.Key("COMMON_NO")),
                ("_confirmDialogDefaultPosition", position.transform),
                ("_confirmDialogBox", box.transform),
                ("_confirmDialogBoundingBox", bounds.transform),
                ("_defaultSelectable", no));
        }

        private static Component Localized(Component text) => Localized(text.gameObject);

        private static Component Localized(GameObject text) => Add(text, "Drasario.Core.UI.LocalizedTextMeshPro");
    }
}
