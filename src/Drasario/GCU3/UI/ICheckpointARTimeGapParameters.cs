/*
 * Inspector-editable settings for a time-gap AR module: the colours for the better, worse, neutral
 * and checkpoint states, plus the duration handed to the colour fluctuation limiter. The module's
 * constructor reads them all once.
 */
using Drasario.Common;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public abstract class ICheckpointARTimeGapParameters : IGameModeModuleParameters
    {
        [SerializeField] private Color _colorBetter = Color.white;
        [SerializeField] private Color _colorWorse = Color.white;
        [SerializeField] private Color _colorNeutral = Color.white;
        [SerializeField] private Color _colorCheckpoint = Color.white;
        [SerializeField] private float _fluctuationLimiterDuration = 0.5f;

        public Color ColorBetter { get => _colorBetter; }
        public Color ColorWorse { get => _colorWorse; }
        public Color ColorNeutral { get => _colorNeutral; }
        public Color ColorCheckpoint { get => _colorCheckpoint; }
        public float FluctuationLimiterDuration { get => _fluctuationLimiterDuration; }
    }
}
