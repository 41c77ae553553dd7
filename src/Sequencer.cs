/*
 * Runs a stack of ISequence components with only the top one active. PushSequence, PopSequence and
 * SetNextSequence change the stack and set a pending next sequence; Update then carries out the
 * switch over as many frames as the hooks ask, stopping the current sequence once CanStopSequence
 * allows and starting the next once CanStartSequence allows and the current no longer runs. Pause
 * state is forwarded to the active sequence, and listeners receive Started, Stopped, Pushed and
 * Popped events.
 */
using Drasario.Common;
using Drasario.GCU3.Input;
using System.Collections.Generic;
using UnityEngine;

public class Sequencer : MonoBehaviour, IPausable
{
    public enum SequenceEventType
    {
        Started,
        Stopped,
        Pushed,
        Popped,
        Count
    }

    public delegate void SequenceChangedEvent(ISequence sequence, SequenceEventType eventType);

    [SerializeField]
    [HideInInspector]
    private ISequence _initialSequence;

    private ISequence _nextSequence;

    private ISequence _currentSequence;

    /// <summary>
    /// True from the first frame of a switch until the next sequence starts; while set, the
    /// transition hooks are called instead of the request hooks, and updates and pause forwarding
    /// are suppressed.
    /// </summary>
    private bool transiting = false;

    private bool _paused = false;

    /// <summary>
    /// Keeps the current sequence from being stopped twice while its successor waits to start.
    /// </summary>
    private bool _currentStopped = false;

    private Stack<ISequence> _sequences = new Stack<ISequence>();

    private SequenceChangedEvent _sequenceChanged;
    
    public ISequence	PeekSequence	{ get { return _sequences.Count > 0 ? _sequences.Peek() : null; } }

    [HideInInspector]
    public event SequenceChangedEvent SequenceChanged
    {
        // Removing first means a handler added twice is still called once per event.
        add 
        {
            _sequenceChanged -= value;
            _sequenceChanged += value;
        }
        remove
        {
            _sequenceChanged -= value;
        }
    }

	public ISequence InitialSequence {
		get	{ return _initialSequence; }
		set	{ _initialSequence = value; }
	}

    public ISequence	CurrentSequence	{ get { return _currentSequence; } }

    public void			PushSequence(ISequence sequence)
    {
        _sequences.Push(sequence);
		_InternalSetNextSequence(sequence);
        FireEvent(sequence, SequenceEventType.Pushed);
    }

    /// <summary>
    /// Throws on an empty stack, as Stack.Pop does. Clearing SequenceRunning lets Update treat the
    /// popped sequence as finished; popping the last entry leaves no next sequence, so Update only
    /// stops the current one.
    /// </summary>
    public void PopSequence()
    {
        ISequence toRemove = _sequences.Pop();
        toRemove.SequenceRunning = false;
        _InternalSetNextSequence(_sequences.Count != 0 ? _sequences.Peek() : null);
        FireEvent(toRemove, SequenceEventType.Popped);
    }

    /// <summary>
    /// The Popped event for the old top fires before Pushed for the new one, and the pending next
    /// sequence comes only from PushSequence.
    /// </summary>
    public void SetNextSequence(ISequence sequence)
    {
        // Remove current running sequence from the stack.
        if (_sequences.Count != 0)
        {
            ISequence toRemove = _sequences.Pop();
            toRemove.SequenceRunning = false;
            FireEvent(toRemove, SequenceEventType.Popped);
        }
        PushSequence(sequence);
    }

    public virtual void Start()
    {
        _paused = false;
        if (_initialSequence != null)
        {
            PushSequence(_initialSequence);
        }
        PauseManager.Instance.RegisterPausable(this);
    }

    /// <summary>
    /// Does nothing when no sequence has started, and fires no Stopped event.
    /// </summary>
    public virtual void Stop()
    {
        if (_currentSequence != null)
        {
            _currentSequence._InternalStopSequence();
            _sequences.Clear();
            _currentSequence = null;
            _nextSequence = null;
        }
    }

    public void OnGamePaused()
    {
        if (!_paused)
        {
            _paused = true;
            if (!transiting && _currentSequence != null)
            {
                _currentSequence.PauseSequence();
            }
        }
    }

    public void OnGameResumed()
    {
        if (_paused)
        {
            _paused = false;
            if (!transiting && _currentSequence != null)
            {
                _currentSequence.ResumeSequence();
            }
        }
    }

    public virtual void OnDestroy()
    {
        PauseManager.Instance.UnregisterPausable(this);
        _sequenceChanged = null;
        Stop();
    }

    public virtual void Update()
    {
        if (_nextSequence == _currentSequence)
        {
            return;
        }
        
        // On the first frame of a switch the current sequence gets RequestStopSequence and the
        // next RequestStartSequence; later frames call SequenceTransitionOut and
        // SequenceTransitionIn until the next one starts. A sequence whose CanStartSequence is
        // false for two frames gets one request and then two transition-in calls.
        if (_nextSequence != null)
        {
            if(_currentSequence != null)
            {
                if (transiting)
                    _currentSequence.SequenceTransitionOut(_nextSequence);
                else
                    _currentSequence.RequestStopSequence();

                if (!_currentStopped && _currentSequence.CanStopSequence())
                {
                    // A paused sequence is resumed before being stopped, so it never stops in the
                    // paused state.
                    if(_paused)
                        _currentSequence.ResumeSequence();
                    _currentSequence._InternalStopSequence();
                    FireEvent(_currentSequence, SequenceEventType.Stopped);
                    _currentStopped = true;
                }
            }

            // REQUEST START SEQUENCE //
            if(transiting)
                _nextSequence.SequenceTransitionIn(_currentSequence);
            else
                _nextSequence.RequestStartSequence();

            if (!transiting)
                transiting = true;

            if (_nextSequence.CanStartSequence() && (_currentSequence == null || !_currentSequence.SequenceRunning))
            {
                _currentSequence = _nextSequence;
                _nextSequence = null;
                transiting = false;
                _currentStopped = false;

                _currentSequence._InternalStartSequence(this);
                FireEvent(_currentSequence, SequenceEventType.Started);

                // A sequence that starts while the game is paused is paused right away.
                if (_paused && _currentSequence != null)
                {
                    _currentSequence.PauseSequence();
                }
            }
        }
        else if(_currentSequence?.SequenceRunning == false)
        {
            // Reached when the last sequence was popped: nothing is next, but the current one
            // still has to be stopped.
            if (transiting)
                _currentSequence.SequenceTransitionOut(_nextSequence);
            else
                _currentSequence.RequestStopSequence();

            if (_currentSequence.CanStopSequence())
            {
                if (_paused)
                    _currentSequence.ResumeSequence();
                _currentSequence._InternalStopSequence();
                FireEvent(_currentSequence, SequenceEventType.Stopped);

                // Cleared only once the stop has gone through; a refused stop is asked again.
                _currentSequence = null;
                _currentStopped = false;
            }
        }

        // Only the top of the stack gets UpdateSequence, only outside a transition, and while
        // paused only if CanUpdateOnPause.
        if (!transiting && (_currentSequence != null && _currentSequence == PeekSequence))
        {
            if(!_paused || _currentSequence.CanUpdateOnPause()) {
                _currentSequence.UpdateSequence();
            }
        }
    }

    /// <summary>
    /// Unlike Update, this does not check that the current sequence is on top of the stack.
    /// </summary>
    public virtual void LateUpdate()
    {
        if (!transiting && _currentSequence != null)
        {
            if (!_paused || _currentSequence.CanUpdateOnPause())
            {
                _currentSequence.LateUpdateSequence();
            }
        }
    }

	/// <summary>
	/// A change made during a transition is logged as an error but still applied.
	/// </summary>
	private void	_InternalSetNextSequence(ISequence nextSequence) {
        if (transiting)
        {
            Debug.LogError("Changing sequences during the transitions is not yet managed");
        }
		_nextSequence = nextSequence;
	}

    private void FireEvent(ISequence sequence, SequenceEventType type)
    {
        if (_sequenceChanged != null)
        {
            _sequenceChanged(sequence, type);
        }
    }
}
