/*
 * Camera control handler that can be enabled or disabled and raises events for camera changes,
 * rear-view start and end, and camera updates.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Common;
using System;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    public interface ICameraControlHandler : IControlHandler, IDeletable
    {
        event Action CameraChangedEvent;
        event Action RearViewStartedEvent;
        event Action RearViewEndedEvent;

        event Action UpdateCamerasEvent;
        bool IsCameraActionsHandlerEnabled { get; set; }


    }
}
