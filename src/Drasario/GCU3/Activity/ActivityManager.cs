/*
 * Turns story chapter progress from the save data into activity start and end requests, then works
 * through them one at a time. Start hooks the boot sequence and waits for the save boot step to
 * begin, then for it to initialize; only then is the story progression save data fetched and its
 * ChapterStarted and ChapterChanged events hooked. Each chapter event is mapped through
 * _chapterTaskIds to an activity id and queued as an EventRequest. Update starts HandleActivity
 * for the next request only when no earlier task is still running. OnDestroy undoes every hook and
 * clears the queue.
 */
namespace Drasario.GCU3.Activity
{
  using Drasario.Common;
  using Drasario.Core;
  using Drasario.Core.Boot;
  using Drasario.GCU3.Catalogs;
  using Drasario.GCU3.Game.Save;
  using Drasario.GCU3.Save;
  using GCU3.Game.Boot;
  using System.Collections.Generic;
  using System.Threading.Tasks;
  using UnityEngine;


  [UseVisualElements]
  public sealed partial class ActivityManager : IGenericManager<ActivityManager>
  {
    /// <summary>
    /// Event type strings stored in EventRequest.EventType and passed on to HandleActivity: a
    /// started chapter queues the first, a changed chapter the second.
    /// </summary>
    private const string ACTIVITY_START = "activityStart";
    private const string ACTIVITY_END = "activityEndCompleted";
    /// <summary>
    /// Chapter-to-activity table filled in the editor; TryGetActivityId scans it in order and uses
    /// the first matching entry.
    /// </summary>
    [SerializeField] private List<ChapterTaskId> _chapterTaskIds;
    [SerializeField] private string _storyActivityId= "StoryMode";

    private GCU3SaveBootStep _saveStep;
    private GCU3StoryProgressionSaveModule _storySaveModule;
    private GCU3StoryProgressionSaveData _storySaveData;
    /// <summary>
    /// Created in Start and set to null in OnDestroy; filled by StartActivity and EndActivity,
    /// drained by Update.
    /// </summary>
    private Queue<EventRequest> _requestsQueue;
    /// <summary>
    /// Non-null while a request is being handled; Update clears it once the task has ended.
    /// </summary>
    private Task _currentTask;

    protected override void OnDestroy()
    {
      // stop listening boot step loading
      if (BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.HasInstance)
      {
        // Removing a delegate that is not subscribed does nothing in C#, so this is harmless if
        // OnStepStartedEvent already unhooked itself.
        BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.Instance.StepStartedEvent -= OnStepStartedEvent;
      }

      // stop listen save step if needed
      if (_saveStep != null)
      {
        // Still hooked only if the save step started but never reported initialization before
        // destruction.
        _saveStep.BootStepInitialized -= OnSaveBootStepInitialized;
        _saveStep = null;
      }

      _storySaveModule = null;

      // stop listening save data event if needed
      if(_storySaveData != null)
      {
        _storySaveData.ChapterStarted -= OnChapterStarted;
        _storySaveData.ChapterChanged -= OnChapterEnded;
        _storySaveData = null;
      }

      // clear events
      if(_requestsQueue != null)
      {
        _requestsQueue.Clear();
        _requestsQueue = null;
      }

      _currentTask = null;

      base.OnDestroy();
    }

    protected override void Start()
    {
      base.Start();

      // listen boot steps
      if (BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.HasInstance)
      {
        BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.Instance.StepStartedEvent += OnStepStartedEvent;
      }

      _requestsQueue = new Queue<EventRequest>();
    }

    #region queue

    private void Update()
    {
      // RanToCompletion, Canceled and Faulted are the only TaskStatus values at or above
      // RanToCompletion, so a task that was cancelled or threw also frees the slot.
      if (_currentTask != null && _currentTask.Status >= TaskStatus.RanToCompletion)
      {
        _currentTask = null;
      }

      // Only one request is handled at a time; with three requests queued, they start on three
      // separate frames, each after the previous task has ended.
      if (_requestsQueue != null 
        && _requestsQueue.Count > 0 
        && _currentTask == null)
      { 
        bool found = false;
        while (!found)
        {
          EventRequest request = _requestsQueue.Dequeue();
          // A request missing its type or id is dropped, and the loop takes the next one in the
          // queue.
          if(request.EventType != null 
            && request.ActivityId != null)
          {
            _currentTask = HandleActivity(request.EventType, request.ActivityId);

            return;
          }
        }
      }
    }
    #endregion

    #region listening
    /// <summary>
    /// Returns false with a null id when the chapter is not in the table, so the callers ignore
    /// unmapped chapters.
    /// </summary>
    private bool TryGetActivityId(UniqueId chapterUniqueId, out string activityId)
    {
      foreach (var chapterTaskId in _chapterTaskIds)
      {
        if (chapterUniqueId == chapterTaskId.ChapterUniqueId)
        {
          activityId = chapterTaskId.TaskId;
          return true;
        }
      }

      activityId = null;
      return false;
    }

    private void StartActivity(string activityId)
    {
      _requestsQueue.Enqueue(new EventRequest() { EventType = ACTIVITY_START, ActivityId = activityId });
    }

    private void EndActivity(string activityId)
    {
      _requestsQueue.Enqueue(new EventRequest() { EventType = ACTIVITY_END, ActivityId = activityId });
    }

    private async Task HandleActivity(string eventType, string activityId)
    {
      await Task.CompletedTask;
    }
    #endregion

    #region events
    /// <summary>
    /// Only a GCU3SaveBootStep passes; other steps leave the subscription in place so the wait
    /// continues.
    /// </summary>
    private void OnStepStartedEvent(IBootStep step)
    {
      if (step is not GCU3SaveBootStep saveStep)
      {
        return;
      }

      // stop listening this event 
      BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.Instance.StepStartedEvent -= OnStepStartedEvent;

      // start listening save bootstep loading
      _saveStep = saveStep;
      _saveStep.BootStepInitialized += OnSaveBootStepInitialized;
    }

    /// <summary>
    /// Runs once: the handler unhooks itself first. If the save module or its story data is
    /// missing, no chapter events are ever hooked.
    /// </summary>
    private void OnSaveBootStepInitialized()
    {
      // stop listening this event 
      _saveStep.BootStepInitialized -= OnSaveBootStepInitialized;

      _storySaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>();
      // start listening save's data
      if (_storySaveModule != null && _storySaveModule.StoryProgressionSaveData != null)
      { 
        _storySaveData = _storySaveModule.StoryProgressionSaveData;

        _storySaveData.ChapterStarted += OnChapterStarted;
        _storySaveData.ChapterChanged += OnChapterEnded;
      }
    }

    private void OnChapterStarted(UniqueId chapterUniqueId)
    {
      if(TryGetActivityId(chapterUniqueId, out string activityId))
      {
        StartActivity(activityId);
      }
    }

    /// <summary>
    /// Bound to ChapterChanged, so a chapter change queues an end request for the chapter id the
    /// event carries.
    /// </summary>
    private void OnChapterEnded(UniqueId chapterUniqueId)
    {
      if(TryGetActivityId(chapterUniqueId, out string activityId))
      {
        EndActivity(activityId);
      }
    }

    #endregion

    #region class impl
    /// <summary>
    /// Serializable so Unity can store the table entries edited in the inspector.
    /// </summary>
    [System.Serializable]
    struct ChapterTaskId
    { 
      [UniqueIdLinker(typeof(ChapterDescription))]public UniqueId ChapterUniqueId;
      public string TaskId;
    }
    struct EventRequest
    {
      public string EventType;
      public string ActivityId;
    }
    #endregion
  }
}
