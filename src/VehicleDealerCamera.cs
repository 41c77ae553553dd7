/*
 * Exposes OnAnimationFinished, whose add accessor removes the handler before adding it, so each
 * handler is registered at most once. NotifyAnimationFinished invokes the event, and OnDestroy
 * drops all handlers.
 */
using System;
using UnityEngine;

public class VehicleDealerCamera : MonoBehaviour
{
    private Action _onAnimationFinished;
    public event Action OnAnimationFinished
    {
        add
        {
            this._onAnimationFinished -= value;
            this._onAnimationFinished += value;
        }
        remove
        {
            this._onAnimationFinished -= value;
        }
    }

    private void OnDestroy()
    {
        _onAnimationFinished = null;
    }

    public void NotifyAnimationFinished()
    {
        if (_onAnimationFinished != null)
        {
            _onAnimationFinished();
        }
    }
}
