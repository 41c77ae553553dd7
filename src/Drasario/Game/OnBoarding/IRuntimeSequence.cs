/*
 * Onboarding sequence with Start, a per-call Update and a started check, raising events when
 * finished or force-finished.
 */
using System;
using Drasario.Common;

namespace Drasario.Game.OnBoarding
{
    public interface IRuntimeSequence : IDeletable
    {
        event Action Finished;
        event Action ForceFinishedContainer;

        void Update();
        void Start();
        bool IsSequenceStarted();
    }
}
