/*
 * Holds an intro camera's settings and relays two notifications. Other code calls
 * NotifyAnimationFinished or NotifyStartPopCamera, and every subscribed handler runs. Each handler
 * is subscribed at most once, and OnDestroy drops all handlers and the camera reference.
 */
using System;
using UnityEngine;

public class IntroCamera : MonoBehaviour
{
    public enum CameraRelativePosition
    {
        Vehicle,
        Level
    }

    [SerializeField]
    private CameraRelativePosition _relativePosition = CameraRelativePosition.Vehicle;
    [HideInInspector]
    public CameraRelativePosition RelativePosition
    {
        get
        {
            return _relativePosition;
        }
    }

    [SerializeField]
    private Camera _camera;
    [HideInInspector]
    public Camera Camera
    {
        get
        {
            // Falls back to the Camera on this GameObject when none is assigned, so the result can
            // still be null.
            return _camera != null ? _camera : gameObject.GetComponent<Camera>();
        }
    }

    private Action _animationFinishedEvent = null;
    public event Action AnimationFinished
    {
        add
        {
            // Removing the handler before adding it keeps each one subscribed at most once.
            _animationFinishedEvent -= value;
            _animationFinishedEvent += value;
        }

        remove { _animationFinishedEvent -= value; }
    }

    private Action<float> _startPopCameraEvent = null;
    public event Action<float> StartPopCamera
    {
        add
        {
            _startPopCameraEvent -= value;
            _startPopCameraEvent += value;
        }

        remove { _startPopCameraEvent -= value; }
    }

    public int UniqueId
    {
        get
        {
            // Uses Unity's per-object instance ID, so two live IntroCamera components never share
            // a value.
            return GetInstanceID();
        }
    }

    public void NotifyAnimationFinished()
    {
        if (_animationFinishedEvent != null)
        {
            _animationFinishedEvent();
        }
    }

    public void NotifyStartPopCamera(float transitionDuration)
    {
        if (_startPopCameraEvent != null)
        {
            // The transition duration is passed to each handler unchanged.
            _startPopCameraEvent(transitionDuration);
        }
    }

    private void OnDestroy()
    {
        _animationFinishedEvent = null;
        // Clearing both events here stops notifications from reaching handlers after the object is
        // destroyed.
        _startPopCameraEvent = null;
        _camera = null;
    }
}
