/*
 * Base for post-race phases: subclasses implement Initialize, Start, Clone, radio data and
 * engine-distance saving, and they call SetFinished to raise Finished to its subscribers.
 */
using Drasario.Common;
using Drasario.GCU3.Game.Radio;
using Drasario.Racing.Game;
using System;

namespace Drasario.GCU3.Game
{
    public abstract class IPostRaceHandler : IDeletable
    {
        private Action _finishedEvent;

        /// <summary>
        /// Removing before adding means a handler added twice is still invoked only once per
        /// SetFinished.
        /// </summary>
        public event Action Finished { add { _finishedEvent -= value; _finishedEvent += value; } remove { _finishedEvent -= value; } }

        public IPostRaceHandler() : base() { }

        public IPostRaceHandler(IPostRaceHandler other) { }

        public virtual void Delete()
        {
            _finishedEvent = null;
        }

        public abstract void Initialize();

        public abstract void Start();

        public virtual void Stop()
        {
            // Overrides of Stop must call this base method, or the distance save is skipped.
            SaveEngineDistance();
        }

        protected void SetFinished()
        {
            _finishedEvent?.Invoke();
        }

        public abstract IPostRaceHandler Clone();

        public abstract GameModeRadioData GenerateRadioData(Core.UniqueId eventUniqueId);

        protected abstract void SaveEngineDistance();
    }
}
