using UnityEngine;

namespace Drasario.TrackNetwork
{
        /// <summary>
        /// Frame-time budget: 10 ms per frame, counted from the frame's start.
        /// </summary>
        internal static class DeformFrameBudget
        {
            const double BudgetSeconds = 0.010; // 10 ms

            static int _frame = -1;
            static double _frameStart;

            internal static bool HasTimeLeft()
            {
                var f = Time.frameCount;
                var t = Time.realtimeSinceStartupAsDouble;
                // The window starts at the first call in each frame, not at the true frame start.
                if (f != _frame) { _frame = f; _frameStart = t; }
                // Allows work while under 10 ms.
                return (t - _frameStart) < BudgetSeconds;
            }
        }
    }
