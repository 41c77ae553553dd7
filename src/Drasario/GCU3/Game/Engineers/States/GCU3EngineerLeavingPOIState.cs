/*
 * Plays an engineer's exit motion from a point of interest and moves it to roaming when the
 * animator reports a state exit. SetupOutMotion must hand it a controller loader before entry.
 * Without a loader, or without a StateMachineEventsProvider behaviour on the animator, the state
 * ends immediately. While active it watches the point: inaccessible freezes the engineer and pins
 * it to the point's pose, valid unfreezes it, and destroyed passes the loader to the destroyed
 * state. On exit it unsubscribes, clears the point's animation sync, deletes the loader unless the
 * point was destroyed, and unfreezes.
 */
using System;
using Drasario.GCU3.Animations;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
  public class GCU3EngineerLeavingPOIState : IEngineerFSMState, IControlledByPOIEngineerFSMState
  {
    private GCU3EngineerControllerLoader _controllerLoader;
    private StateMachineEventsProvider _exitStateEvents;
    private IEngineerPOI _exitingPOI;
    /// <summary>
    /// Set when the point reports destruction, so OnExitState leaves the loader to the destroyed
    /// state instead of deleting it.
    /// </summary>
    private bool _exitingPOIDestroyed;

    public override bool HasLateUpdate => true;

    public GCU3EngineerLeavingPOIState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue)
      : base(engineer, stateId, nextStateId)
    {
    }

    public override void Delete()
    {
      base.Delete();

      _exitingPOI = null;
    }

    public override void OnEnterState()
    {
      base.OnEnterState();

      //This state doesn't work without an out motion
      if (_controllerLoader == null)
      {
        RequestStateEnd();
        return;
      }

      // The point comes from the loader and may be null; the exit motion still plays, only without
      // status tracking.
      _exitingPOI = _controllerLoader.EngineerPOI;
      _exitingPOIDestroyed = false;
      if (_exitingPOI != null)
      {
        _exitingPOI.StatusChanged += OnExitingPOIStatusChanged;
      }

      //On subscribe à l'état terminé de la motion qui sera jouée
      _exitStateEvents = Engineer.AnimationHandler.Animator.GetBehaviour<StateMachineEventsProvider>();
      if (_exitStateEvents == null)
      {
        IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>($"Current Animator has no StateMachineEventsProvider to plug to, this won't work as intended." +
          $" Animator = {Engineer.AnimationHandler.Animator}",
          _controllerLoader.AnimationControllerInstance);
        RequestStateEnd();
        return;
      }
      
      _exitStateEvents.StateExited += OnExitStateExited;
    }

    public override void OnUpdate(float deltaTime)
    {
      base.OnUpdate(deltaTime);
    }

    public override void OnLateUpdate(float deltaTime)
    {
      base.OnLateUpdate(deltaTime);

      if (Engineer.Frozen && _exitingPOI != null)
      {
        // Late update follows Unity's animation step, so while frozen this pinned pose overrides
        // any animated movement.
        Engineer.transform.SetPositionAndRotation(_exitingPOI.Location, _exitingPOI.Rotation);
      }
    }

    public override void OnExitState()
    {
      base.OnExitState();

      if (_exitStateEvents != null)
      {
        _exitStateEvents.StateExited -= OnExitStateExited;
        _exitStateEvents = null;
      }

      if (_exitingPOI != null)
      {
        _exitingPOI.StatusChanged -= OnExitingPOIStatusChanged;
        if (_exitingPOI is IEngineerAnimatedPOI animatedPOI)
        {
          animatedPOI.TrySynchronizeAnimations(null);
        }
        _exitingPOI = null;
      }
      
      if (!_exitingPOIDestroyed)
      {
        //Si on a sauté en le destroy, on ne veut pas qu'il tente d'implicitement delete ce qui vient d'être destroy.
        _controllerLoader?.Delete();
        _controllerLoader = null;
      }

      Engineer.Freeze(false);
    }

    public void SetupOutMotion(GCU3EngineerControllerLoader controllerLoader)
    {
      _controllerLoader = controllerLoader;
    }

    private void OnExitStateExited(AnimatorStateInfo stateInfo, int layerIndex)
    {
      // Unsubscribes first so a second state exit before the transition cannot request it again.
      _exitStateEvents.StateExited -= OnExitStateExited;

      ParentFsm.TryTransitionToState((int)GCU3Engineer.States.Roaming);
    }

    private void OnExitingPOIStatusChanged(EngineerPOIStatus status)
    {
      switch (status)
      {
        case EngineerPOIStatus.Valid:
          {
            Engineer.Freeze(false);
            break;
          }
        case EngineerPOIStatus.Invalid_Inaccessible:
          {
            Engineer.Freeze(true);
            break;
          }
        case EngineerPOIStatus.Invalid_Destroyed:
          {
            _exitingPOIDestroyed = true;
            Engineer.POIDestroyedState.SetupOutMotion(_controllerLoader);
            ParentFsm.TryTransitionToState((int)GCU3Engineer.States.POIDestroyed);
            break;
          }
        default:
          throw new NotImplementedException();
      }
    }
  }
}
