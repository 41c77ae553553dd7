/*
 * A scene component that marks a story chapter as started when its PlayableDirector begins
 * playing. Awake subscribes to the director's played event. The first play unsubscribes, looks up
 * the book and chapter descriptions in StoryCatalog, finds the chapter's progress record through
 * the GCU3SaveStrategy singleton's story module, and calls TryStartChapter on it.
 */
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;
using Drasario.GCU3.Save;
using Drasario.GCU3.Catalogs;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.Game.Save
{
    [UseVisualElements]
    public sealed class GCU3ChapterStarter : MonoBehaviour
    {
        [SerializeField]
        [UniqueIdLinker(typeof(BookDescription))] 
        private UniqueId _bookUniqueId = UniqueId.Invalid;
        [SerializeField]
        [UniqueIdLinker(typeof(ChapterDescription))] 
        private UniqueId _chapterUniqueId = UniqueId.Invalid;

        [SerializeField]
        private PlayableDirector _director = default;

        /// <summary>
        /// Unsubscribes here in case the director never played, since OnDirectorPlayed is the only
        /// other place the handler is removed.
        /// </summary>
        private void OnDestroy()
        {
            if(_director != null)
            {
                _director.played -= OnDirectorPlayed;
            }
        }

        private void Awake()
        {
            if (_director != null)
            {
                _director.played += OnDirectorPlayed;
            }
        }
        
        private void StartChapter()
        {
            BookDescription bookDescription = default;
            StoryCatalog.TryRetrieveDescription(in _bookUniqueId, out bookDescription);
            bookDescription.TryGetChapterDescription(_chapterUniqueId, out ChapterDescription chapterDescription);

            GCU3SaveStrategy saveStrategy = TrueSingleton<GCU3SaveStrategy>.Instance;
            GCU3StoryProgressionSaveModule storyProgressionSaveModule = saveStrategy.GetModule<GCU3StoryProgressionSaveModule>();
            GCU3StoryProgressionSaveData storyProgressionSaveData = storyProgressionSaveModule.StoryProgressionSaveData;
            
            // The chapter record is found by chapter id across all books, not by _bookUniqueId.
            // The book id is only used to fetch the book description.
            if (storyProgressionSaveData.TryGetChapterProgression(in _chapterUniqueId, out GCU3ChapterProgressionSaveData chapterProgression))
            {
                chapterProgression.TryStartChapter(chapterDescription);
            }
        }
        
        private void OnDirectorPlayed(PlayableDirector director)
        {
            // Unsubscribing first means the chapter is started at most once per component, even if
            // the director plays again.
            _director.played -= OnDirectorPlayed;

            StartChapter();
        }
    }
}
