/*
 * Moves this object's transform from a start pose to an end pose over a given duration, with an
 * optional vertical arc along the way. Each Travel call stores both poses and resets the timer.
 * Update then turns the elapsed fraction into 0..1 progress through SpeedCurve, and ApplyTranform
 * lerps position and rotation and lifts y by ParabolicCurve × ParabolicHeight. That lift is
 * weighted by where the horizontal travel distance falls between the min and max distances.
 * TravelNearEndedEvent fires once per travel when progress reaches NearEndCoef, and TravelEnded
 * fires when the time runs out. Delete stops the travel and drops all listeners.
 */
using System;
using Drasario.Common;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CameraTravelParabolic : MonoBehaviour, IDeletable
{
    [SerializeField, HideInInspector]
    private Camera _camera;

    public Camera Camera
    {
        get { return _camera; }
        set { _camera = value; }
    }

    [SerializeField, HideInInspector]
    private AnimationCurve _parabolicCurve = new AnimationCurve();

    [SerializeField, HideInInspector]
    private AnimationCurve _speedCurve = new AnimationCurve();

    public AnimationCurve ParabolicCurve
    {
        get { return _parabolicCurve; }
    }

    public AnimationCurve SpeedCurve
    {
        get { return _speedCurve; }
    }

    [SerializeField, HideInInspector]
    private float _nearEndCoef = 0.6f;

    public float NearEndCoef
    {
        get { return _nearEndCoef; }
        set { _nearEndCoef = value; }
    }

    [SerializeField, HideInInspector]
    private float _parabolicMinDistance = 20f;

    public float ParabolicMinDistance
    {
        get { return _parabolicMinDistance; }
        // Setting the minimum above the current maximum caps it at that maximum. Setting the
        // maximum never adjusts the minimum, so set the maximum first.
        set
        {
            _parabolicMinDistance = value;
            if (_parabolicMinDistance > _parabolicMaxDistance)
            {
                _parabolicMinDistance = _parabolicMaxDistance;
            }
        }
    }

    [SerializeField, HideInInspector]
    private float _parabolicMaxDistance = 50f;

    public float ParabolicMaxDistance
    {
        get { return _parabolicMaxDistance; }
        set { _parabolicMaxDistance = value; }
    }

    [SerializeField, HideInInspector]
    private float _parabolicHeight = 0f;

    /// <summary>
    /// This is the world-unit lift at a curve value of 1 when the distance weight is full. The
    /// default of 0 keeps the path straight.
    /// </summary>
    public float ParabolicHeight
    {
        get { return _parabolicHeight; }
        set { _parabolicHeight = value; }
    }

    [HideInInspector]
    public event Action TravelEnded
    {
        add
        {
            // Removing the handler before adding it keeps each one subscribed at most once,
            // however often it is added.
            _travelEndedEvent -= value;
            _travelEndedEvent += value;
        }

        remove { _travelEndedEvent -= value; }
    }

    [HideInInspector]
    public event Action TravelNearEndedEvent
    {
        add
        {
            _travelNearEndedEvent -= value;
            _travelNearEndedEvent += value;
        }

        remove { _travelNearEndedEvent -= value; }
    }

    private bool _isTravelling = false;
    private float _totalTime = 0f;
    private float _timer = 0f;

    private Vector3 _startPosition = new Vector3(0f, 0f, 0f);
    private Vector3 _endPosition = new Vector3(0f, 0f, 0f);
    private Quaternion _startRotation;
    private Quaternion _endRotation;

    private Action _travelEndedEvent = null;
    private Action _travelNearEndedEvent = null;

    private bool _nearEventDone = false;
    private float _totalDistance = 0f;

    public bool IsTravelling()
    {
        return _isTravelling;
    }

    public void Travel(Vector3 endPosition, Quaternion endRotation, float travelDuration)
    {
        Travel(transform.position, transform.rotation, endPosition, endRotation, travelDuration);
    }

    public void TravelToTransform(Transform targetTransform, float travelDuration)
    {
        // The target's pose is read once, so later moves of the target are not followed.
        _endPosition = targetTransform.position;
        _endRotation = targetTransform.rotation;
        Travel(transform.position, transform.rotation, _endPosition, _endRotation, travelDuration);
    }

    /// <summary>
    /// The result never goes below 0 seconds, so a 3 s travel with 0.5 s elapsed reports 2.5.
    /// </summary>
    public float GetRemainingTravelDuration()
    {
        // Returns 0 when no travel is running. A Travel with a non-positive duration ends at once,
        // so it also reports 0.
        if (!_isTravelling || _totalTime <= 0f)
        {
            return 0f;
        }
        return Mathf.Max(_totalTime - _timer, 0f);
    }

    private void Update()
    {
        if (!_isTravelling)
        {
            return;
        }

        float timerCoef = 1f;
        _timer += Time.deltaTime;

        // Travel only starts a timed travel when the duration is positive, so this guard just
        // prevents a division by zero. timerCoef can pass 1 on the final frame.
        if (_totalTime > 0f)
        {
            timerCoef = _timer / _totalTime;
        }

        float coef = _speedCurve.Evaluate(timerCoef);
        // Clamping keeps the pose between start and end even when SpeedCurve overshoots or is
        // sampled past 1.
        coef = Mathf.Clamp(coef, 0f, 1f);

        ApplyTranform(transform, coef);

        // This event is triggered by curve progress, not by elapsed time. With NearEndCoef 0.6, it
        // fires once the pose is 60% of the way along.
        if (!_nearEventDone && coef >= _nearEndCoef)
        {
            _nearEventDone = true;
            if (_travelNearEndedEvent != null)
            {
                _travelNearEndedEvent();
            }
        }

        // The end is decided by elapsed time, so the last pose is whatever SpeedCurve yields
        // there. _isTravelling is cleared before the callback, so a handler can start a new travel
        // without it being overwritten.
        if (timerCoef >= 1f)
        {
            _isTravelling = false;
            if (_travelEndedEvent != null)
            {
                _travelEndedEvent();
            }
        }
    }

    public void Delete()
    {
        _isTravelling = false;
        _travelEndedEvent = null;
        _travelNearEndedEvent = null;
    }

    private void OnDestroy()
    {
        // Clears the listeners so that no callback can reach a destroyed object.
        Delete();
        _speedCurve = null;
    }

    private void Travel(Vector3 startPosition, Quaternion startRotation, Vector3 endPosition, Quaternion endRotation, float travelDuration)
    {
        // Resetting this flag lets the near-end event fire again on every new travel.
        _nearEventDone = false;
        _startPosition = startPosition;
        _startRotation = startRotation;
        _endPosition = endPosition;
        _endRotation = endRotation;
        _totalTime = travelDuration;
        _timer = 0f;

        // The distance is measured on the XZ plane only. It weights the arc height in
        // GetParabolicCoef.
        _totalDistance = GetPlaneDistance(_startPosition, _endPosition);

        bool validDuration = travelDuration > 0f;

        // A zero or negative duration snaps straight to the end pose and raises TravelEnded inside
        // this call, without the near-end event.
        if (validDuration)
        {
            _isTravelling = true;
            // Applying progress 0 places the object on the start pose right away, before the first
            // Update.
            ApplyTranform(transform, 0f);
        }
        else
        {
            ApplyTranform(transform, 1f);
            _isTravelling = false;
            if (_travelEndedEvent != null)
            {
                _travelEndedEvent();
            }
        }
    }

    private static float GetPlaneDistance(Vector3 pos1, Vector3 pos2)
    {
        // Height is ignored, so (0, 10, 0) to (3, 0, 4) measures 5.
        pos1.y = 0f;
        pos2.y = 0f;
        return Vector3.Distance(pos1, pos2);
    }

    private void ApplyTranform(Transform trans, float coef)
    {
        Vector3 tmpPos = Vector3.Lerp(_startPosition, _endPosition, coef);
        float parabolicCoef = GetParabolicCoef(coef);
        tmpPos.y += parabolicCoef * _parabolicHeight;

        Quaternion tmpRot = Quaternion.Lerp(_startRotation, _endRotation, coef);

        trans.position = tmpPos;
        trans.rotation = tmpRot;
    }

    private float GetParabolicCoef(float coef)
    {
        float distCoef = 0f;
        // With min 20 and max 50, a distance of 35 gives a weight of 0.5. Distances of 20 or less
        // give no arc, and 50 or more give the full arc. When max ≤ min, the arc appears only if
        // the distance equals min exactly.
        float maxDist = _parabolicMaxDistance - _parabolicMinDistance;
        if (maxDist <= 0f)
        {
            if (_totalDistance == _parabolicMinDistance)
            {
                distCoef = 1f;
            }
        }
        else
        {
            distCoef = (_totalDistance - _parabolicMinDistance) / maxDist;
            distCoef = Mathf.Clamp(distCoef, 0f, 1f);
        }

        // The curve is sampled at the same progress used for the lerp.
        return _parabolicCurve.Evaluate(coef) * distCoef;
    }
}
