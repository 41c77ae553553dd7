using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Fixed-step PID loop that works in a normalised -1..1 space and maps its output to the user
    /// range.
    /// </summary>
    public class PidController
    {
        private bool _isStarted = false;
        private float _frequency = 100f;
        private float _timeStep = 0.01f;
        private float _elapsedTime = 0f;

        private float _proportionalGain = 0.5f;
        private float _integralGain = 2f;
        private float _derivativeGain = 0.02f;

        private float _previousError = 0f;
        private float _integralError = 0f;

        private ReadFloatDelegate _processDelegate;
        private float _processMinValue;
        private float _processMaxValue;

        private ReadFloatDelegate _commandDelegate;

        private WriteFloatDelegate _outputDelegate;
        private float _outputMinValue;
        private float _outputMaxValue;

        private float _outputValue;

        public bool IsStarted => _isStarted;
        public bool IsStopped => !_isStarted;

        public float Frequency
        {
            get => _frequency;
            set
            {
                // Frequency is kept at 30 or above; for example 50 gives a time step of 0.02
                // seconds.
                float clampedFrequency = Mathf.Max(30f, value);
                _frequency = clampedFrequency;
                _timeStep = 1f / clampedFrequency;
            }
        }

        public float ProportionalGain
        {
            get => _proportionalGain;
            set
            {
                _proportionalGain = value;
                // Changing a gain resets the integral and the previous error, so the new gain does
                // not act on history built under the old one.
                ClearRunningErrors();
            }
        }

        public float IntegralGain
        {
            get => _integralGain;
            set
            {
                _integralGain = value;
                ClearRunningErrors();
            }
        }

        public float DerivativeGain
        {
            get => _derivativeGain;
            set
            {
                _derivativeGain = value;
                ClearRunningErrors();
            }
        }

        public float ProcessMinValue
        {
            get => _processMinValue;
            set => _processMinValue = value;
        }

        public float ProcessMaxValue
        {
            get => _processMaxValue;
            set => _processMaxValue = value;
        }

        public float OutputMinValue
        {
            get => _outputMinValue;
            set => _outputMinValue = value;
        }

        public float OutputMaxValue
        {
            get => _outputMaxValue;
            set => _outputMaxValue = value;
        }

        public float OutputValue => _outputValue;

        public PidController(float proportionalGain, float integralGain, float derivativeGain,
                             float processMinValue, float processMaxValue,
                             float outputMinValue, float outputMaxValue,
                             ReadFloatDelegate processDelegate, ReadFloatDelegate commandDelegate, 
                             WriteFloatDelegate outputDelegate)
        {
            _proportionalGain = proportionalGain;
            _integralGain = integralGain;
            _derivativeGain = derivativeGain;

            _processMinValue = processMinValue;
            _processMaxValue = processMaxValue;
            _outputMinValue = outputMinValue;
            _outputMaxValue = outputMaxValue;

            _processDelegate = processDelegate;
            _commandDelegate = commandDelegate;
            _outputDelegate = outputDelegate;
        }

        public void OnDestroy()
        {
            Debug.Log("The p.i.d. controller is destroyed");
            TryStop();
            _processDelegate = null;
            _commandDelegate = null;
            _outputDelegate = null;
        }

        public void Start()
        {
            _isStarted = true;
            // Starting from zeroed errors keeps a stale integral from kicking the output on the
            // first step.
            ClearRunningErrors();
        }

        public bool TryStart()
        {
            if (IsStarted) return false;
            Start();
            return true;
        }

        public void ClearRunningErrors()
        {
            _previousError = 0f;
            _integralError = 0f;
        }

        public bool TryCompute(float deltaTime)
        {
            if (IsStopped) return false;
            Compute(deltaTime);
            return true;
        }

        /// <summary>
        /// Frame time is split into fixed steps: with a 0.01 step, a 0.025 frame runs three steps
        /// and carries -0.005 into the next call.
        /// </summary>
        public void Compute(float deltaTime)
        {
            _elapsedTime += deltaTime;

            // At least one step runs whenever the accumulated time is positive, so the carry may
            // go negative.
            while (_elapsedTime > 0f)
            {
                Compute();

                _elapsedTime -= _timeStep;
            }
        }

        private void Compute()
        {
            // Clamping the process value (read value) betwenn minus one and one so that
            // regardless of the user set min and max value we operate in the -1,1 range
            float processValue = Utils.ClampedIntervalLerp(_processDelegate.Invoke(), _processMinValue, _processMaxValue, -1, 1);

            // Clamping the command value betwenn minus one and one so that regardless of 
            // the user set min and max value we operate in the -1,1 range
            // Then we substract the current value from the command so the error stays in the -1,1 range too
            float error = Utils.ClampedIntervalLerp(_commandDelegate.Invoke(), _processMinValue, _processMaxValue, -1, 1) - processValue;

            // As the error is already clamped in the -1,1 range we can use simple gain both for proportional and integral part
            float proportionalError = error * _proportionalGain;
            // The integral grows by error times the fixed step, not the frame delta, matching the
            // fixed-rate loop.
            _integralError += error * _timeStep;
            float integralError = _integralGain * _integralError;

            // Derivative error is divided by dt (which is 1/frequency) to actually have a better looking result.
            float derivativeError = _derivativeGain * (error - _previousError) * _frequency;
            // Stored for the next step's derivative; ClearRunningErrors resets it.
            _previousError = error;

            // We prepare the final output value in the -1,1 range that will be then re-interpolated to
            // the user set min and max command value
            float outputCommand = proportionalError + integralError + derivativeError;
            // The raw sum may leave -1..1; the clamped lerp bounds it to the output range.
            outputCommand = Utils.ClampedIntervalLerp(outputCommand, -1, 1, _outputMinValue, _outputMaxValue);

            // If user defined a write delegate then we output the p.i.d. command
            _outputDelegate?.Invoke(outputCommand);
            // Kept for polling even when no output delegate is set.
            _outputValue = outputCommand;
        }

        public void Stop()
        {
            _isStarted = false;
        }

        public bool TryStop()
        {
            if (IsStopped) return false;
            Stop();
            return true;
        }
    }
}
