/*
 * An engineer state with no behaviour of its own: every override only calls the base
 * implementation.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
  public class GCU3EngineerRecreativeLegacyState : IEngineerFSMState
  {
    public GCU3EngineerRecreativeLegacyState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue)
      : base(engineer, stateId, nextStateId)
    {
    }

    public override void Delete()
    {
      base.Delete();
    }

    public override void OnEnterState()
    {
      base.OnEnterState();
    }

    public override void OnExitState()
    {
      base.OnExitState();
    }
  }
}
