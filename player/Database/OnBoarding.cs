// The onboarding catalog's data in Database.db: one container, the tutorial of the shopless chapter (StoryData.ShoplessChapter),
// ordered by the configuration; its steps, in turn, each with one sequence of each kind the game has for a step:
// the full-screen dialogue, the cinematic and the driving assistance wizard, one after the other as the first game mode starts
// (its race, before the countdown) while the chapter's first race is the story's current event (their condition, no trigger),
// then the instructions once that race's end menus are shown, won (its trigger, on that event). The dialogue
// stages' catalog holds the dialogue's stage (a blank prefab, Menus.OnBoarding); the characters' catalog none (no speaker).
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class OnBoardingData
    {
        public const int Container = 7401, DialogueStep = 7402, CinematicStep = 7403, AssistanceStep = 7404, InstructionsStep = 7405, Stage = 7406;

        public static Fields Data() => CatalogData(new[] { Description("Drasario.Game.OnBoarding.OnBoardingContainer",
            ("_uniqueId", Container), ("_name", "Chapter 4 tutorial"),
            ("_stepSystemsList", new object[] { New("Drasario.Game.OnBoarding.SequentialSteps", ("_stepsList", new object[] {
                Step(DialogueStep, "Race briefing", New("Drasario.GCU3.Game.OnBoarding.FullscreenDialogueSequence", ("_script", F(("_scenes", new object[] {
                    F(("_stage", Stage), ("_sentences", new object[] { Sentence("ONBOARDING_DIALOGUE") })) })))),
                    null, CurrentEvent(StoryData.ShoplessEvent)),
                Step(CinematicStep, "Race cinematic", New("Drasario.GCU3.Game.OnBoarding.PlayableCinematicsSequence",
                    ("_cinematicsMenuReference", F(("_assetGUID", Guid(Menus.OnBoarding.CinematicsMenuPath))))),
                    null, CurrentEvent(StoryData.ShoplessEvent)),
                Step(AssistanceStep, "Driving assistance", New("Drasario.GCU3.Game.OnBoarding.AssistanceWizardSequence"), null, CurrentEvent(StoryData.ShoplessEvent)),
                Step(InstructionsStep, "After the race", New("Drasario.GCU3.Game.OnBoarding.InstructionsMenuSequence", ("_instructionsDatasList", new object[] {
                    F(("_titleLocalizedString", F(("_identifier", "ONBOARDING_INSTRUCTIONS_TITLE"))), ("_bodyText", Text("ONBOARDING_INSTRUCTIONS_BODY"))) })),
                    New("Drasario.GCU3.Game.OnBoarding.AllMenuShownAfterWonRaceContextTrigger", ("_eventUid", StoryData.ShoplessEvent))) })) })) },
            Description("Drasario.Game.OnBoarding.OnBoardingConfiguration", ("_orderedContainerIdList", new object[] { Container })));

        /// <summary>The dialogue stages: the one the tutorial's dialogue happens on.</summary>
        public static Fields Stages() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.DialogStageDescription",
            ("_uniqueId", Stage), ("_name", "Briefing"), ("_prefabReference", F(("_assetGUID", Guid(Menus.OnBoarding.StagePath))))) });

        /// <summary>The characters: none.</summary>
        public static Fields Characters() => CatalogData(new object[0]);

        /// <summary>A step waiting for its trigger (if any) and its condition (if any) to play its one sequence.</summary>
        private static Fields Step(int id, string name, object sequence, object trigger, object condition = null) => F(("_uniqueId", id), ("_name", name),
            ("_waitedSequenceSystem", F(("_contextSequencesList", new object[] { F(("_sequencesList", new[] { sequence }), ("_contextTrigger", trigger),
                ("_contextCondition", condition == null ? null : F(("_conditionsRoot", New("Drasario.Core.Tools.ConditionLeaf", ("_condition", condition)))))) }))));

        /// <summary>The condition that the event is the story's current mandatory event.</summary>
        private static object CurrentEvent(int eventId) => New("Drasario.Game.OnBoarding.CurrentMandatoryStoryEventCondition", ("_eventUid", eventId));

        private static Fields Text(string key) => F(("_localizedString", F(("_identifier", key))));

        private static Fields Sentence(string key) => F(("_text", Text(key)));
    }
}
