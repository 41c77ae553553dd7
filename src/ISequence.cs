/*
 * Base component for one state run by a Sequencer: the sequencer polls the Request, Can and
 * transition hooks each frame, then calls _InternalStartSequence and _InternalStopSequence, which
 * record the owner and running flag before calling the overridable Start and Stop hooks. Between
 * start and stop, the Self methods act on the owner's stack.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.GCU3;

public abstract class ISequence : MonoBehaviour, IPausable
{
    private Sequencer _sequencer;

    private bool _running;

    public bool SequenceRunning
    {
        get { return _running; }
        set { _running = value; }
    }

    public virtual bool CanStartSequence()
    {
        return true;
    }

    public virtual bool CanStopSequence()
    {
        return true;
    }

    public virtual bool CanUpdateOnPause()
    {
        return false;
    }

    public virtual void StartSequence()
    {
        IDrasarioLogger.Log<GCU3Tags>(GetType().Name, "Start sequence");
    }

    public virtual void StopSequence()
    {
        IDrasarioLogger.Log<GCU3Tags>(GetType().Name, "Stop sequence");
    }

    public virtual void UpdateSequence()
    {
    }

    public virtual void LateUpdateSequence()
    {
    }

    public virtual void PauseSequence()
    {
    }

    public virtual void ResumeSequence()
    {
    }

    public virtual void RequestStartSequence()
    {
    }
    
    public virtual void RequestStopSequence()
    {
    }

    public virtual void SequenceTransitionOut(ISequence nextSequence)
    {

    }

    public virtual void SequenceTransitionIn(ISequence previousSequence)
    {

    }

    protected virtual void Start()
    {
        PauseManager.Instance.RegisterPausable(this);
    }

    protected virtual void OnDestroy()
    {
        PauseManager.Instance.UnregisterPausable(this);
        _sequencer = null;
    }

    /// <summary>
    /// The owner is set before StartSequence runs, so an override may already call the Self
    /// methods.
    /// </summary>
    public void _InternalStartSequence(Sequencer owner)
    {
        _sequencer = owner;
        _running = true;
        StartSequence();
    }

    public void _InternalStopSequence()
    {
        _sequencer = null;
        _running = false;
        StopSequence();
    }

    /// <summary>
    /// Does nothing unless this sequence is on top of its owner's stack, so a covered or stopped
    /// sequence cannot pop another one.
    /// </summary>
    protected void SelfPopSequence()
    {
        if (_sequencer != null && _sequencer.PeekSequence == this)
        {
            _sequencer.PopSequence();
        }
    }

    /// <summary>
    /// Unlike the other two, this has no check and needs an owner, which exists only between start
    /// and stop.
    /// </summary>
    protected void SelfPushSequence(ISequence sequence)
    {
        _sequencer.PushSequence(sequence);
    }

    /// <summary>
    /// Replaces the top entry through SetNextSequence, only when that entry is this sequence.
    /// </summary>
    protected void SelfReplaceSequence(ISequence sequence)
    {
        if (_sequencer.PeekSequence == this)
        {
            _sequencer.SetNextSequence(sequence);
        }
    }

    public void OnGamePaused()
    {

    }

    public void OnGameResumed()
    {

    }
}
