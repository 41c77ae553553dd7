/*
 * Holds an engineer in place while a point of interest it was heading to cannot be reached,
 * turning it each frame to face that point. SetInaccessiblePOI must supply the point and the state
 * the engineer was aiming for, and entering with no point ends the state at once. While active it
 * listens to the point's status. If the point becomes valid, the point and target state go back to
 * the roaming state and the engineer transitions there. If the point is destroyed, the engineer
 * goes to any idle activity, and while it stays inaccessible the engineer keeps waiting.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
  public class GCU3EngineerCannotReachPOIState : IEngineerFSMState
  {
    private Transform _engineerTransform;
    private IEngineerPOI _inaccessiblePOI;

    #region Targeting

    private GCU3Engineer.States _targetState;

    #endregion

    public GCU3EngineerCannotReachPOIState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue)
      : base(engineer, stateId, nextStateId)
    {
      _engineerTransform = engineer.transform;
    }

    public override void Delete()
    {
      base.Delete();

      _engineerTransform = null;
    }

    public override void OnEnterState()
    {
      base.OnEnterState();

      if (_inaccessiblePOI == null)
      {
        RequestStateEnd();
        return;
      }

      _inaccessiblePOI.StatusChanged += OnPOIStatusChanged;
    }

    public override void OnUpdate(float deltaTime)
    {
      base.OnUpdate(deltaTime);

      var poiLocation = _inaccessiblePOI.Location;
      poiLocation.y = _engineerTransform.position.y; //We don't want it to look in the sky or the ground.
      _engineerTransform.LookAt(poiLocation);
    }

    public override void OnExitState()
    {
      base.OnExitState();

      if (_inaccessiblePOI != null)
      {
        _inaccessiblePOI.StatusChanged -= OnPOIStatusChanged;
        _inaccessiblePOI = null;
      }
    }

    /// <param name="targetState">What state the engineer was trying to reach.</param>
    public void SetInaccessiblePOI(IEngineerPOI inaccessiblePOI, GCU3Engineer.States targetState)
    {
      _targetState = targetState;

      // Same point: only the target state is updated, and the existing subscription is kept so the
      // handler is never added twice.
      if (_inaccessiblePOI == inaccessiblePOI)
      {
        return;
      }

      if (_inaccessiblePOI != null)
      {
        _inaccessiblePOI.StatusChanged -= OnPOIStatusChanged;
      }

      _inaccessiblePOI = inaccessiblePOI;

      // Subscribes here only when the state is already running; otherwise OnEnterState subscribes,
      // so each entry adds the handler once.
      if (IsActive)
      {
        _inaccessiblePOI.StatusChanged += OnPOIStatusChanged;
      }
    }

    private void OnPOIStatusChanged(EngineerPOIStatus status)
    {
      switch (status)
      {
        case EngineerPOIStatus.Valid:
          {
            Engineer.RoamingState.SetTarget(_inaccessiblePOI, _targetState);
            ParentFsm.TryTransitionToState((int)GCU3Engineer.States.Roaming);
            break;
          }
        case EngineerPOIStatus.Invalid_Destroyed:
          Engineer.GoToAnyIdleActivity();
          break;
        // Still unreachable: the engineer keeps facing the point and waits for another status
        // change.
        case EngineerPOIStatus.Invalid_Inaccessible:
          break;
        default:
          throw new NotImplementedException();
      }
    }
  }
}
