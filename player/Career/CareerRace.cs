// The career's race from the performance shop, as the project's assets hold what it reads: the regions that the career's
// vehicle selection groups the cars by (one, Europe, of the vehicles' nationality), among the database manager's
// scriptable objects; and the race's rewards menu (the classic race mode's EndRaceRewardMenu prefab, art blank): the
// credits won and their echo, the drive rating's tiers, the resources' panel, the track's name, the special reward's
// text, the celebration's and the special reward's directors (each a timeline of its length), its two events, and its
// NEXT button, whose click asks for the next reward (the menu's handler, as the inspector binds it).
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using Drasario.Player.Menus;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class CareerRace
    {
        public static ScriptableObject RegionSettingsContainer() => Asset("Drasario.GCU3.Game.RegionSettingsContainer", ("_regionSettings", new object[] {
            Asset("Drasario.GCU3.Game.RegionSettings", ("_uniqueId", 5401), ("_localizedName", F(("_identifier", "REGION_EUROPE"))),
                ("_nationalities", new object[] { VehicleData.Nationality })) }));

        public static void RewardMenu(GameObject root)
        {
            Component menu = Add(root, "Drasario.GCU3.Race.UI.RaceRewardMenu");
            var next = MenuParts.Button(root, "NextButton", "NEXT", menu, "OnNextRewardAskedButtonPressed");
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.Race.UI.RaceRewardMenu", ("_defaultSelectable", next),
                ("_onRewardInitializedEvent", new UnityEvent()), ("_onSpecialRewardShowEvent", new UnityEvent()));
            ((PlayableDirector)Get(menu, "_rewardDirector")).playableAsset = RaceMenus.Timeline("Reward", 3.0);
            ((PlayableDirector)Get(menu, "_specialRewardDirector")).playableAsset = RaceMenus.Timeline("SpecialReward", 2.0);
        }
    }
}
