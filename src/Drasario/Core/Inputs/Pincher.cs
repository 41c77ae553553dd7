/*
 * Tracks a two-finger pinch as a small state machine and reports it through a callback. Each
 * Update asks the platform sampler for two points. While the points are far enough apart,
 * PotentialPinch advances the phase None → Began → Hold and refreshes positions, centre, distance
 * and their per-frame deltas; otherwise PinchEnded moves the phase to Ended and then back to None.
 * PotentialPinch and PinchEnded are public, so the same state can also be driven directly with
 * touch positions.
 */
using System;
using UnityEngine;
using Drasario.Core.Platforms;

namespace Drasario.Core.Inputs
{
    [Serializable]
    public class Pincher
    {
        /* ~Callbacks~ */
        private Action<Pinch> _onPinchCallback;

        /* Configurable */
        // Flouating point configurables
        [SerializeField, HideInInspector]
        private float _pinchMinimalDistance = 0.2f;
        /// <summary>
        /// The value is passed through DeviceHelper.InchesToPixels before being compared with the
        /// finger distance.
        /// </summary>
        public float MinimalDistance { get => _pinchMinimalDistance; set => _pinchMinimalDistance = value; }

        /* Members */
        private IPincherSampler _pincherSampler;
        private Pinch _pinch;
        public Pinch pinch
        { get { return _pinch; } }

        /* Methods */
        public Pincher()
        {
            _pincherSampler = IPincherSampler.InstantiateSpecializedSampler();
            _pinch.phase = Pinch.PinchPhase.None;
        }
        public void SetPinchCallback(Action<Pinch> onPinchCallback)
        {
            _onPinchCallback = onPinchCallback;
        }
        public void PotentialPinch(Vector2 positionFinger1, Vector2 positionFinger2)
        {
            float magnitude = Vector2.Distance(positionFinger1, positionFinger2);
            // is the distance between finger1 and finger2 above our desired threshold
            if (magnitude >= DeviceHelper.InchesToPixels(MinimalDistance))
            {
                // An Ended pinch whose fingers spread wide enough again restarts at Began, not
                // Hold.
                switch (_pinch.phase)
                {
                    case Pinch.PinchPhase.None:
                        _pinch.phase = Pinch.PinchPhase.Began;
                        break;
                    case Pinch.PinchPhase.Began:
                        _pinch.phase = Pinch.PinchPhase.Hold;
                        break;
                    case Pinch.PinchPhase.Hold:
                        // Nothing
                        break;
                    case Pinch.PinchPhase.Ended:
                        _pinch.phase = Pinch.PinchPhase.Began;
                        break;
                }
                _pinch.finger1Position = positionFinger1;
                _pinch.finger2Position = positionFinger2;
                // On Began the previous values are reset to the current ones, so the
                // first frame's deltas are zero.
                if (_pinch.phase == Pinch.PinchPhase.Began)
                {
                    _pinch.magnitude = magnitude;
                    _pinch.position = (positionFinger1 + positionFinger2) / 2;
                }
                // Example: on Began with the fingers 200 apart, deltaMagnitude is 0; if the next
                // frame has them 230 apart, the phase becomes Hold and deltaMagnitude is 30.
                _pinch.deltaMagnitude = magnitude - _pinch.magnitude;
                _pinch.magnitude = magnitude;
                Vector2 newCenter = (positionFinger1 + positionFinger2) / 2;
                _pinch.deltaPosition = newCenter - _pinch.position;
                _pinch.position = newCenter;
            }
            else
            {
                if (_pinch.phase != Pinch.PinchPhase.None)
                {// we were pinching (or potentially pinching) but the fingers came too close
                    PinchEnded();
                }
            }
        }
        public void PinchEnded()
        {
            // Called twice in a row, this goes Hold → Ended → None, so Ended lasts for exactly one
            // call.
            if (_pinch.phase == Pinch.PinchPhase.Ended)
            {
                _pinch.phase = Pinch.PinchPhase.None;
                return;
            }
            if (_pinch.phase != Pinch.PinchPhase.None)
            {
                _pinch.phase = Pinch.PinchPhase.Ended;
            }
        }

        public void Update()
        {
            if (_pincherSampler == null) { return; }
            _pincherSampler.Sample();
            if (_pincherSampler.IsPinching())
            {
                PotentialPinch(_pincherSampler.GetPosition1(), _pincherSampler.GetPosition2());
            }
            else if (_pinch.phase != Pinch.PinchPhase.None)
            {
                PinchEnded();
            }

            // The callback fires for Began, Hold and the Ended frame, and stops once the phase is
            // back to None. Example: three pinching frames and then a release give Began, Hold,
            // Hold, Ended; the following frame sets None without a call.
            if (_pinch.phase != Pinch.PinchPhase.None
                && _onPinchCallback != null)
            {
                _onPinchCallback(_pinch);
            }
        }
    }
}
