/*
 * Turns a signed time gap, supplied by the subclass, into a formatted label and colour for
 * checkpoint AR markers. A positive gap counts as better and any other gap as worse. That flag
 * passes through a ValueFluctuationLimiter, which Update advances with the frame time. The
 * magnitude is formatted in place into the TimeGapStrings buffers through NoAllocStringHelper.
 * When no gap is available, the neutral string is shown with either the checkpoint colour or the
 * neutral colour.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI.Tools;
using Drasario.Racing.Markers;
using System;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public abstract class ICheckpointARTimeGapModule : ICheckpointARTextModule
    {
        /// <summary>
        /// Returns false when no gap is available; on true, the gap is in seconds and a positive
        /// value means better.
        /// </summary>
        protected delegate bool TimeGapDelegate(out float timeGap);

        private TimeGapStrings _timeGapStrings = new TimeGapStrings();

        private TimeSpan _timeSpanGap;

        private Color _colorBetter = Color.white;

        private Color _colorWorse = Color.white;

        private Color _colorNeutral = Color.white;

        private Color _colorCheckpoint = Color.white;

        private ValueFluctuationLimiter<bool> _colorFluctuationLimiter;

        /// <summary>
        /// Returns true unconditionally, so the limiter is advanced every frame.
        /// </summary>
        public override bool HasUpdate { get => true; }

        public ICheckpointARTimeGapModule(IGameMode gameMode, ICheckpointARTimeGapParameters _checkpointARTextTimeGapParameters) : base(gameMode)
        {
            _colorBetter = _checkpointARTextTimeGapParameters.ColorBetter;
            _colorWorse = _checkpointARTextTimeGapParameters.ColorWorse;
            _colorNeutral = _checkpointARTextTimeGapParameters.ColorNeutral;
            _colorCheckpoint = _checkpointARTextTimeGapParameters.ColorCheckpoint;
            _colorFluctuationLimiter = new ValueFluctuationLimiter<bool>(_checkpointARTextTimeGapParameters.FluctuationLimiterDuration);
        }

        public override void Delete()
        {
            _colorFluctuationLimiter = null;
            _timeGapStrings = null;
            base.Delete();
        }

        public override void GetInfoTextAndColor(IRaceMarker marker,
            CheckpointARElement.MarkerType currentMarkerType,
            ref string text,
            ref Color color)
        {
            GetTimeGapTextAndColor(currentMarkerType,
                ref text,
                ref color,
                ref _timeGapStrings,
                TryGetTimeGap,
                _colorFluctuationLimiter);
        }

        /// <summary>
        /// The strings, the gap source and the limiter all come in as arguments, so a subclass can
        /// reuse this for another gap; a null limiter uses the raw sign.
        /// </summary>
        protected void GetTimeGapTextAndColor(CheckpointARElement.MarkerType currentMarkerType, ref string text,
            ref Color color, ref TimeGapStrings timeGapStrings, TimeGapDelegate timeGapFunction,
            ValueFluctuationLimiter<bool> colorFluctuationLimiter)
        {
            if (timeGapFunction(out float gap))
            {
                // Zero counts as worse. Example: a gap of -1.25 is worse, so its magnitude of 1.25
                // s is formatted into TimeStringWorse with the worse colour.
                bool betterTimeGap = gap > 0;

                if (colorFluctuationLimiter != null)
                {
                    betterTimeGap = colorFluctuationLimiter.GetFilteredValue(betterTimeGap);
                }

                // The sign is already held in the flag, so only the magnitude is formatted.
                _timeSpanGap = TimeSpan.FromSeconds(Mathf.Abs(gap));

                if (betterTimeGap)
                {
                    NoAllocStringHelper.FormatTimeCounterMMSSUUU(ref timeGapStrings.TimeStringBetter, _timeSpanGap);
                    text = timeGapStrings.TimeStringBetter;
                    color = _colorBetter;
                }
                else
                {
                    NoAllocStringHelper.FormatTimeCounterMMSSUUU(ref timeGapStrings.TimeStringWorse, _timeSpanGap);
                    text = timeGapStrings.TimeStringWorse;
                    color = _colorWorse;
                }
                return;
            }

            // The neutral text is used as it is; only checkpoint markers get the checkpoint
            // colour, and all other marker types get the neutral colour.
            text = timeGapStrings.TimeStringNeutral;
            color = currentMarkerType == CheckpointARElement.MarkerType.Checkpoint ? _colorCheckpoint : _colorNeutral;
        }

        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);

            // The limiter is null after Delete, hence the check.
            if (_colorFluctuationLimiter != null)
            {
                _colorFluctuationLimiter.Update(deltaTime);
            }
        }

        protected abstract bool TryGetTimeGap(out float timeGap);
    }
}
