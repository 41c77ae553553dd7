/*
 * Describes one story chapter: its ordered mandatory events, optional events gated by a count of
 * mandatory events done, an intro behavior, performance shop availability and a linked car group
 * tag id. Every event lookup goes through GenerateStoryEventArray, which builds a fresh array on
 * each call with mandatory events first and optional ones after. Both lists fit in one array
 * because OptionalEventDescription derives from EventDescription. The lookups then scan that array
 * linearly, so their cost grows with the number of events.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class ChapterDescription : IUnique
    {
        [DtdSerializeField]
        [HideInInspector]
        UniqueId                                                    _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        [Tooltip("Name of the event for editor and debug only.")]
        string _name = string.Empty;
        [DtdSerializeField]
        [Tooltip("Text on the button to go to the next chapter shown in the map when available.")]
        LocalizedString                                             _goToNextChapterLocalizedString = new LocalizedString();
        [DtdSerializeField]
        [Tooltip("Used to decide what performance shops are available in this chapter.")]
        [OptionalModule]
        IChapterPerformanceShopAvailability                         _chapterPerformanceShopAvailability;
        [DtdSerializeField]
        [Tooltip("Used to force a GameMode at chapter intro.")]
        [OptionalModule]
        IChapterIntroBehavior _chapterIntroBehavior;
        [DtdSerializeField]
        [ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutOnList)]
        [Tooltip("List of all mandatory events of the chapter. The order of the list is the order at which they are played.")]
        List<EventDescription> _mandatoryEvents = new List<EventDescription>();
        /// <summary>
        /// Unlocking reads each entry's MandatoryEventsCountToUnlock in GetCurrentOptionalEvents;
        /// list position plays no part.
        /// </summary>
        [DtdSerializeField]
        [ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutOnList)]
        [Tooltip("List of all mandatory events of the chapter. The order of the list doesn't matter, only the variable 'MandatoryEventsCountToUnlock' is used to compute availability.")]
        List<OptionalEventDescription> _optionalEvents = new List<OptionalEventDescription>();
        [DtdSerializeField]
        [UniqueIdLinker(typeof(Core.Catalogs.RegisteredTag))]
        UniqueId _carGroupUnlockedUId = UniqueId.Invalid;

        //////////////////////////////

        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public IChapterIntroBehavior ChapterIntroBehavior => _chapterIntroBehavior;
        public IChapterPerformanceShopAvailability ChapterPerformanceShopAvailability => _chapterPerformanceShopAvailability;
        public LocalizedString GoToNextChapterLocalizedString => _goToNextChapterLocalizedString;
        public IReadOnlyList<EventDescription> MandatoryEvents => _mandatoryEvents;
        public IReadOnlyList<OptionalEventDescription> OptionalEvents => _optionalEvents;
        public UniqueId CarGroupUnlockedUId => _carGroupUnlockedUId;

        //////////////////////////////

        /// <summary>
        /// Generate a list of all the events in order.
        /// </summary>
        public EventDescription[] GenerateStoryEventArray(bool includeMandatoryEvents, bool includeOptionalEvents)
        {
            // A new list on each call, so callers may change the returned array without touching
            // the chapter's lists; the event objects themselves are shared.
            List<EventDescription> storyEventList = new List<EventDescription>();
            
            if(includeMandatoryEvents)
            {
                storyEventList.AddRange(_mandatoryEvents);
            }

            if (includeOptionalEvents)
            {
                storyEventList.AddRange(_optionalEvents);
            }
            

            return storyEventList.ToArray();
        }

        //------------------------------

        public bool TryGetEventDescription(UniqueId eventUid, bool includeOptionalEvents, out EventDescription outputStoryEvent)
        {
            outputStoryEvent = null;

            // Mandatory events are always searched, optional ones only on request. The first match
            // wins, so an id present in both lists resolves to the mandatory entry.
            var storyEvents = GenerateStoryEventArray(true, includeOptionalEvents);

            foreach (var evt in storyEvents)
            {
                if (evt.UniqueId.Equals(eventUid))
                {
                    outputStoryEvent = evt;
                    return true;
                }
            }

            return false;
        }

        //------------------------------

        public bool TryGetNextMandatoryEventDescription(UniqueId eventUid, out EventDescription outputStoryEvent)
        {
            outputStoryEvent = null;

            // Only mandatory events are searched, so an optional event's id never has a successor
            // and returns false.
            var storyEvents = GenerateStoryEventArray(true, false);

            for (int iEvent = 0; iEvent < storyEvents.Length; iEvent++)
            {
                if (storyEvents[iEvent].UniqueId.Equals(eventUid))
                {
                    // Steps past the match. With three mandatory events and eventUid at index 2,
                    // iEvent becomes 3, which is out of range, so the last mandatory event yields
                    // false.
                    iEvent++;

                    if (iEvent < storyEvents.Length)
                    {
                        outputStoryEvent = storyEvents[iEvent];
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        //------------------------------

        public List<OptionalEventDescription> GetCurrentOptionalEvents(int mandatoryEventsDoneCount)
        {
            var optionalEventList = new List<OptionalEventDescription>();

            foreach (var optEvent in _optionalEvents)
            {
                // Inclusive threshold: an event needing 2 is listed once two mandatory events are
                // done, and one needing 0 is listed from the start.
                if(optEvent.MandatoryEventsCountToUnlock <= mandatoryEventsDoneCount)
                {
                    optionalEventList.Add(optEvent);
                }
            }

            return optionalEventList;
        }

        //------------------------------

        public bool IsLastMandatoryEvent(UniqueId eventUniqueId)
        {
            // Precondition: the chapter needs at least one mandatory event, because an empty list
            // makes the index -1 and the indexer throws ArgumentOutOfRangeException.
            if(_mandatoryEvents[_mandatoryEvents.Count - 1].UniqueId == eventUniqueId)
            {
                return true;
            }

            return false;
        }

        //------------------------------

        public override string ToString()
        {
            // Falls back to an empty string when the serialized name is null.
            return Name ?? "";
        }
    }
}
