/*
 * Turns variable frame deltas into fixed-size ticks. Update accumulates elapsed time, invokes the
 * callback once for each whole period of 1/updateFrequency seconds, passing that period each time,
 * and carries the remainder forward. After Dispose, time still accumulates but no callback runs.
 */
using System;

namespace Drasario.GCU3.Achievements
{
    [Obsolete("This is no more used because it wasn't relevant :(")]
    public class FrequencyUpdater : IDisposable
    {
        private float _updateRequiredSeconds = 0.0f;
        private float _spentTimeSinceLastUpdate = 0.0f;
        private Action<float> _onUpdate = null;

        public FrequencyUpdater(float updateFrequency, Action<float> onUpdate)
        {
            _updateRequiredSeconds = 1.0f / updateFrequency;
            _spentTimeSinceLastUpdate = 0.0f;
            _onUpdate = onUpdate;
        }

        public void Dispose()
        {
            _onUpdate = null;
        }

        public void Update(float deltaTime)
        {
            _spentTimeSinceLastUpdate += deltaTime;

            // With an updateFrequency of 10 the period is 0.1 s; a delta of 0.25 s fires two ticks
            // and leaves about 0.05 s for the next call.
            while (_spentTimeSinceLastUpdate >= _updateRequiredSeconds)
            {
                _onUpdate?.Invoke(_updateRequiredSeconds);
                _spentTimeSinceLastUpdate -= _updateRequiredSeconds;
            }
        }
    }
}
