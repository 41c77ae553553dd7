/*
 * Base for chapter intro behaviors: subclasses start a game mode, and IsValidated checks whether
 * the serialized conditions allow it. The conditions are only evaluated while the chapter is in
 * its intro. That means the story save has progression for this chapter and no mandatory event of
 * it is done yet. Outside that window, or with no conditions set, IsValidated returns true.
 */
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.GCU3.Save;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Acts as an interface to force a gamemode when starting a chapter.
    /// If the condition in the variable '_validationConditions' is not validated, the default gamemode will start.
    /// </summary>
	public abstract class IChapterIntroBehavior
	{
        [DtdSerializeField]
        ConditionValidator _validationConditions = new ConditionValidator();

        //////////////////////////////

        public abstract void StartGameMode();

        //------------------------------

        public bool IsValidated(in ChapterDescription chapterDescription)
        {
            // Outside the intro the conditions are never evaluated, so the behavior counts as
            // validated.
            if(!IsInChapterIntro(in chapterDescription))
            {
                return true;
            }

            if(_validationConditions is null)
            {
                return true;
            }

            return _validationConditions.Evaluate();
        }

        //------------------------------

        private static bool IsInChapterIntro(in ChapterDescription chapterDescription)
        {
            if(chapterDescription == null)
            {
                return false;
            }

            var storyProgressionSaveData = GCU3StoryProgressionHelper.GetStoryProgressionSaveData();
            UniqueId chapterUniqueId = chapterDescription.UniqueId;
            // A chapter with no saved progression counts as not in its intro, so IsValidated
            // returns true without checking conditions.
            if (!storyProgressionSaveData.TryGetChapterProgression(in chapterUniqueId, out var chapterProgressionSaveData))
            {
                return false;
            }


            int eventsDoneCount = chapterProgressionSaveData.GetMandatoryEventsDoneCount(chapterDescription);

            // Zero mandatory events done means intro; once one is done this returns false.
            return eventsDoneCount <= 0;
        }
    }
}
