/*
 * Tracks progress for one chapter: its id, a NotStarted/InProgress/Completed state, and a list of
 * event progress records. TryStartChapter and TryCompleteChapter move the state forward, checked
 * against a ChapterDescription from the catalog. They raise ChapterStarted or ChapterChanged,
 * which the story progression record relays after loading. Completion depends on counting
 * mandatory events whose records are Completed. UnlockChapterAtSpecificMandantoryRaceDoneCount
 * marks those records completed in order, up to a stop event.
 */
using System;
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3ChapterProgressionSaveData : ISaveData
    {
        #region Events
        
        public delegate void StoryProgressionChapterChangedDelegate(UniqueId chapterUniqueId);
        
        private StoryProgressionChapterChangedDelegate _chapterStartedEvent;
        public event StoryProgressionChapterChangedDelegate ChapterStarted
        {
            // Removing before adding means that subscribing the same handler twice still leaves
            // one subscription, so it runs once per raise.
            add
            {
                _chapterStartedEvent -= value;
                _chapterStartedEvent += value;
            }
            remove
            {
                _chapterStartedEvent -= value;
            }
        }
            
        private StoryProgressionChapterChangedDelegate _chapterChangedEvent;
        public event StoryProgressionChapterChangedDelegate ChapterChanged
        {
            // Same remove-then-add pattern as ChapterStarted, so subscribing one handler
            // repeatedly does not stack it.
            add
            {
                _chapterChangedEvent -= value;
                _chapterChangedEvent += value;
            }
            remove
            {
                _chapterChangedEvent -= value;
            }
        }

        #endregion
        
        private byte _serializedVersion = CURRENT_VERSION;
        private static readonly byte CURRENT_VERSION = 1;
        
        private UniqueId _uniqueId = UniqueId.Invalid;
        public UniqueId UniqueId => _uniqueId;
        
        /// <summary>
        /// Outside Reset and Serialize, only TryStartChapter (NotStarted to InProgress) and
        /// TryCompleteChapter (to Completed) change this.
        /// </summary>
        private CompletionState _completionState = CompletionState.NotStarted;
        public CompletionState CompletionState => _completionState;

        private List<GCU3EventProgressionSaveData> _events = new List<GCU3EventProgressionSaveData>();
        public List<GCU3EventProgressionSaveData> Events => _events;
        
        public GCU3ChapterProgressionSaveData()
        {
        }

        public GCU3ChapterProgressionSaveData(UniqueId chapterUid)
        {
            _uniqueId = chapterUid;
        }

        public void Reset()
        {
            _uniqueId = UniqueId.Invalid;
            _events.Clear();
            _completionState = CompletionState.NotStarted;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            if (serializer.IsReading())
            {
                Reset();
            }

            // Reads and writes events, then the id, then the state as an int-backed enum. Reset
            // runs first on read, so the list is refilled from empty.
            serializer.SerializeObjects(ref _events, nameof(_events));
            serializer.SerializeObject(ref _uniqueId, nameof(_uniqueId));
            
            SerializationHelpers.SerializeIntEnum(serializer, ref _completionState, nameof(_completionState));
        }

        /// <summary>
        /// Null or a duplicate event id returns false; otherwise the record is appended.
        /// </summary>
        public bool TryAddEventProgression (GCU3EventProgressionSaveData newEventProgression)
        {
            if (null == newEventProgression)
            {
                return false;
            }
            
            UniqueId newEventProgressionUid = newEventProgression.UniqueId;
            
            foreach (GCU3EventProgressionSaveData eventProgressionSaveData in _events)
            {
                if (eventProgressionSaveData.UniqueId.Equals(newEventProgressionUid))
                {
                    return false;
                }
            }
            
            _events.Add(newEventProgression);

            return true;
        }

        public bool TryGetEventProgression (UniqueId eventUniqueId, out GCU3EventProgressionSaveData outputEventProgression)
        {
            outputEventProgression = null;
            
            foreach (GCU3EventProgressionSaveData eventProgressionSaveData in _events)
            {
                if (eventProgressionSaveData.UniqueId.Equals(eventUniqueId))
                {
                    outputEventProgression = eventProgressionSaveData;
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Counts the mandatory events from the description whose progress record exists here and
        /// is Completed. A null MandatoryEvents gives 0. Example: three mandatory events whose
        /// records are Completed, InProgress and missing give 1.
        /// </summary>
        public int GetMandatoryEventsDoneCount (ChapterDescription chapterDescription)
        {
            int mandatoryRaceDoneCount = 0;

            IReadOnlyList<EventDescription> mandatoryEvents = chapterDescription.MandatoryEvents;
            if (null != mandatoryEvents)
            {
                foreach (EventDescription mandatoryEvent in mandatoryEvents)
                {
                    if (TryGetEventProgression(mandatoryEvent.UniqueId, out GCU3EventProgressionSaveData eventProgression)
                        && eventProgression.CompletionState == CompletionState.Completed)
                    {
                        mandatoryRaceDoneCount++;
                    }
                }
            }
            
            return mandatoryRaceDoneCount;
        }

        /// <summary>
        /// Starts only when the description's id matches this record and the chapter is still
        /// NotStarted. A second call, or a call after completion, returns false and raises nothing.
        /// </summary>
        public bool TryStartChapter(ChapterDescription chapterDescription)
        {
            if (chapterDescription.UniqueId != _uniqueId
                || _completionState != CompletionState.NotStarted)
            {
                return false;
            }
            
            _completionState = CompletionState.InProgress;

            // Handlers are called without a try/catch here, so an exception from one reaches the
            // caller after the state has already become InProgress.
            _chapterStartedEvent?.Invoke(chapterDescription.UniqueId);
            return true;
        }
        
        /// <summary>
        /// Completes when the number of completed mandatory event records reaches
        /// MandatoryEvents.Count. The current state is not checked, so a NotStarted or already
        /// Completed chapter can be completed, and ChapterChanged is raised each time this
        /// succeeds.
        /// </summary>
        public bool TryCompleteChapter(ChapterDescription chapterDescription)
        {
            int mandatoryEventDoneCount = GetMandatoryEventsDoneCount(chapterDescription);

            if (mandatoryEventDoneCount < chapterDescription.MandatoryEvents.Count)
            {
                return false;
            }
            
            _completionState = CompletionState.Completed;

            // The state is set before handlers run. Any exception they throw is logged, not
            // rethrown, so the method still returns true.
            try
            {
                _chapterChangedEvent?.Invoke(UniqueId);
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<GCU3Tags.Save>($"Exception during invocation of {nameof(_chapterChangedEvent)}. Full exception : {exception}.");
            }
            
            return true;
        }

        /// <summary>
        /// Goes through the mandatory events in description order and completes each one that has a
        /// progress record. Events without a record are skipped rather than ending the walk. The
        /// walk stops at the event equal to eventUidToUnlockUpTo, leaving it and later events
        /// untouched. Example: events E1, E2, E3 with stop id E2 completes only E1. The chapter's
        /// own state is not changed.
        /// </summary>
        public void UnlockChapterAtSpecificMandantoryRaceDoneCount(ChapterDescription chapterDescription, UniqueId eventUidToUnlockUpTo)
        {
            List<EventDescription> chapterMandatoryEventDescriptions = new List<EventDescription>();
            chapterMandatoryEventDescriptions.AddRange(chapterDescription.MandatoryEvents);

            for (int chapterMandatoryEventIndex = 0; chapterMandatoryEventIndex < chapterMandatoryEventDescriptions.Count; chapterMandatoryEventIndex++)
            {
                EventDescription eventDescription = chapterMandatoryEventDescriptions[chapterMandatoryEventIndex];

                if (TryGetEventProgression(eventDescription.UniqueId, out GCU3EventProgressionSaveData eventProgressionSaveData))
                {
                    if (eventDescription.UniqueId != eventUidToUnlockUpTo)
                    {
                        eventProgressionSaveData.CompleteEvent();
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
        
        #region ISaveDataVersioning
        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        /// <summary>
        /// On write, the byte is set to CURRENT_VERSION first; on read, it is replaced with the
        /// stored value.
        /// </summary>
        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }
            serializer.Serialize(ref _serializedVersion, nameof(_serializedVersion));
        }
        #endregion
    }  
}
