/*
 * Lets a PlayGo-gated button stay usable in career mode when the configured book has no current
 * chapter, or when its current chapter is one of _playGoMandatoryChapters. IsAvailable and
 * UpdateButtonHandler consult the save only when the base rule says no. The save check throws when
 * the save strategy or the book's progression is missing.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using UnityEngine;

namespace Drasario.GCU3.PlayGo
{
    [UseVisualElements]
    public sealed class CareerPlayGoButtonProhibiter : PlayGoButtonProhibiter
    {
        [Header("Career Conditions")]
        [SerializeField][UniqueIdLinker(typeof(BookDescription))]
        private UniqueId _bookUniqueId = UniqueId.Invalid;

        [SerializeField]
        [UniqueIdLinker(typeof(ChapterDescription))]
        private List<UniqueId> _playGoMandatoryChapters;

        public override bool IsAvailable()
        {
            // Short-circuit: the save is read only when the base rule reports unavailable.
            return base.IsAvailable() || CheckStoryProgression();
        }

        protected override void UpdateButtonHandler(bool isEnabled)
        {
            if (!isEnabled)
            {
                // Only a false from the base is overridden; a true is passed on unchanged.
                isEnabled = CheckStoryProgression();
            }

            base.UpdateButtonHandler(isEnabled);
        }

        private bool CheckStoryProgression()
        {
            if (!TrueSingleton<GCU3SaveStrategy>.HasInstance)
            {
                throw new Exception("A GCU3SaveStrategy is mandatory for the game.");
            }

            if (!TrueSingleton<GCU3SaveStrategy>.Instance
                    .GetModule<GCU3StoryProgressionSaveModule>()
                    .StoryProgressionSaveData.TryGetBookProgression(_bookUniqueId, out var bookProgressionSaveData))
            {
                throw new Exception("A GCU3BookProgressionSaveData is mandatory for the game.");                
            }
            
            // A book with no current chapter counts as allowed.
            if (!bookProgressionSaveData.TryGetCurrentChapterProgressionSaveData(out var chapterProgressionSaveData))
            {
                return true;
            }

            return _playGoMandatoryChapters.Contains(chapterProgressionSaveData.UniqueId);
        }
    }
}
