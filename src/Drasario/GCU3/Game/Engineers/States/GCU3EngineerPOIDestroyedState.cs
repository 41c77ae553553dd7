/*
 * A transient state that deletes any controller loader handed over through SetupOutMotion and
 * immediately asks the parent machine to go to Idle. The leaving and recreative states pass their
 * loader here when their point is destroyed and skip deleting it themselves.
 */
namespace Drasario.GCU3.Game.Engineers.States
{
  public class GCU3EngineerPOIDestroyedState : IEngineerFSMState
  {
    private GCU3EngineerControllerLoader _controllerLoader;
    
    public GCU3EngineerPOIDestroyedState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue)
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

      //Si on a une motion controller spé on le décharge
      
      _controllerLoader?.Delete();
      _controllerLoader = null;

      ParentFsm.TryTransitionToState((int)GCU3Engineer.States.Idle);
    }

    public override void OnUpdate(float deltaTime)
    {
      base.OnUpdate(deltaTime);
    }

    public override void OnExitState()
    {
      base.OnExitState();
    }

    public void SetupOutMotion(GCU3EngineerControllerLoader controllerLoader)
    {
      _controllerLoader = controllerLoader;
    }
  }
}
