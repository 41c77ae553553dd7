/*
 * Abstract race module for a vehicle actor that keeps its initial and current ranking and a
 * race-finished flag, and relays race lifecycle notifications to subscribers. The public
 * StartRaceMode, StopRaceMode, OnRaceStarted, OnRaceRestarted and OnRaceFinished methods update
 * the flag where relevant and then fire the matching event. Derived classes use the protected Fire
 * methods for marker crossings. TryFinishRace runs the abstract finishing hook only while the flag
 * is clear, and Delete drops every subscriber list.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Markers;
using System;
using Drasario.Racing.Game;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorRaceModule : IActorModule, IDeletable
    {
        #region Public properties

        public int InitialRaceRanking { get { return _initialRaceRanking; } set { _initialRaceRanking = value; } }
        public int RaceRanking { get { return _raceRanking; } set { _raceRanking = value; } }
        /// <summary>
        /// The public setter changes the same flag that TryFinishRace checks, so writing false here
        /// lets a finish go through again.
        /// </summary>
        public bool IsRaceFinished { get { return _isRaceFinished; } set { _isRaceFinished = value; } }

        #endregion Public properties


        #region Private variables

        private int _initialRaceRanking;
        private int _raceRanking;
        private bool _isRaceFinished;
        /// <summary>
        /// These are backing delegates for the custom-accessor events below; only the protected
        /// Fire methods invoke them.
        /// </summary>
        private Action<object, RaceMarkerCrossedEventArgs> _raceMarkerCrossedEvent;
        private Action<object, RaceMarkerCrossedEventArgs> _raceEndMarkerCrossedEvent;

        private Action _raceModeStartedEvent;
        private Action _raceModeStoppedEvent;
        private Action _raceStartedEvent;
        private Action _raceRestartedEvent;
        private Action _raceFinishedEvent;

        #endregion Private variables

        #region Events

        public event Action RaceModeStartedEvent
        {
            add
            {
                // Removing before adding means a handler subscribed twice is stored and invoked
                // only once per fire; removing a handler that is not present does nothing.
                _raceModeStartedEvent -= value;
                _raceModeStartedEvent += value;
            }
            remove { _raceModeStartedEvent -= value; }
        }
        
        public event Action RaceModeStoppedEvent
        {
            add
            {
                _raceModeStoppedEvent -= value;
                _raceModeStoppedEvent += value;
            }
            remove { _raceModeStoppedEvent -= value; }
        }
        
        public event Action RaceStartedEvent
        {
            add
            {
                _raceStartedEvent -= value;
                _raceStartedEvent += value;
            }
            remove { _raceStartedEvent -= value; }
        }
        
        public event Action RaceRestartedEvent
        {
            add
            {
                _raceRestartedEvent -= value;
                _raceRestartedEvent += value;
            }
            remove { _raceRestartedEvent -= value; }
        }
        
        public event Action RaceFinishedEvent
        {
            add
            {
                _raceFinishedEvent -= value;
                _raceFinishedEvent += value;
            }
            remove { _raceFinishedEvent -= value; }
        }
        
        public event Action<object, RaceMarkerCrossedEventArgs> RaceMarkerCrossed
        {
            add { _raceMarkerCrossedEvent -= value; _raceMarkerCrossedEvent += value; }
            remove { _raceMarkerCrossedEvent -= value; }
        }

        public event Action<object, RaceMarkerCrossedEventArgs> RaceEndMarkerCrossed
        {
            add { _raceEndMarkerCrossedEvent -= value; _raceEndMarkerCrossedEvent += value; }
            remove { _raceEndMarkerCrossedEvent -= value; }
        }

        #endregion Events

        #region Public functions

        public abstract bool IsRacing { get; }
        public abstract bool IsScoreSet { get; }
        public abstract void Initialize();
        public abstract void Deactivate();
        public abstract void Activate();
        public abstract void StopRace();
        public abstract void SetCheckpointSequence(IRaceMarker[] checkpointSequence, Drasario.RacingLine.Checkpoint[] checkpoints, int raceLapCount);
        public abstract bool TryBackOnTrack(float initialLongitudinalVelocity);
        /// <summary>
        /// Nulling every backing delegate releases all subscribers, and later Fire calls then do
        /// nothing; an override that skips the base call leaves them attached.
        /// </summary>
        public virtual void Delete()
        {
            _raceMarkerCrossedEvent = null;
            _raceEndMarkerCrossedEvent = null;
            _raceModeStartedEvent = null;
            _raceModeStoppedEvent = null;
            _raceStartedEvent = null;
            _raceRestartedEvent = null;
            _raceFinishedEvent = null;
        }

        public virtual void OnModuleAdded(IActorModule addedModule) { }
        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        public virtual void OnModuleAttached() {}
        public virtual void OnModuleDetached() {}

        public virtual void StartRaceMode() { FireRaceModeStartEvent(); }
        public virtual void StopRaceMode() { FireRaceModeStopEvent(); }

        /// <summary>
        /// The flag is cleared before notifying, so TryFinishRace can succeed again for the new
        /// race and handlers already see IsRaceFinished as false.
        /// </summary>
        public virtual void OnRaceStarted() { _isRaceFinished = false; FireRaceStartEvent(); }
        public virtual void OnRaceRestarted() { _isRaceFinished = false; FireRaceRestartEvent(); }

        public virtual void OnRaceFinished(bool playerGaveUp, float raceTime)
        {
            _isRaceFinished = true;
            FireRaceFinishedEvent();
        }

        /// <summary>
        /// Returns false without running the hook when heroFrameCount is exactly 0 or the race is
        /// already finished. Example: after one successful call the flag is true, so a second call
        /// returns false. This path fires RaceFinishedEvent only if the overriding hook does so.
        /// </summary>
        public bool TryFinishRace(float heroFrameCount, RaceMode raceMode)
        {
            if (heroFrameCount == 0 || _isRaceFinished)
            {
                return false;
            }
            
            OnRaceFinished(heroFrameCount, raceMode);
            // The flag is set after the hook, so while the hook runs IsRaceFinished still reads
            // false.
            _isRaceFinished = true;
            return true;
        }

        #endregion Public functions


        #region Private functions

        /// <summary>
        /// This protected overload is reached only through TryFinishRace and is distinct from the
        /// public virtual OnRaceFinished(bool, float).
        /// </summary>
        protected abstract void OnRaceFinished(float heroFrameCount, RaceMode raceMode);

        /// <summary>
        /// The null-conditional invoke makes each Fire method a no-op when nobody is subscribed or
        /// after Delete.
        /// </summary>
        protected void FireRaceModeStartEvent() { _raceModeStartedEvent?.Invoke(); }
        protected void FireRaceModeStopEvent() { _raceModeStoppedEvent?.Invoke(); }
        protected void FireRaceStartEvent() { _raceStartedEvent?.Invoke(); }
        protected void FireRaceRestartEvent() { _raceRestartedEvent?.Invoke(); }
        protected void FireRaceFinishedEvent() { _raceFinishedEvent?.Invoke(); }

        protected void FireRaceMarkerCrossedEvent(IVehicleActorRaceModule sender, RaceMarkerCrossedEventArgs markerArgs)
        {
            _raceMarkerCrossedEvent?.Invoke(sender, markerArgs);
        }

        protected void FireRaceEndMarkerCrossedEvent(IVehicleActorRaceModule sender, RaceMarkerCrossedEventArgs endMarkerArgs)
        {
            _raceEndMarkerCrossedEvent?.Invoke(sender, endMarkerArgs);
        }

        #endregion Private functions

    }
}
