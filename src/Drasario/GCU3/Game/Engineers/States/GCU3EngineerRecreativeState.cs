/*
 * Keeps an engineer at its current point of interest for a random time, playing an animator
 * controller loaded for that point. When the time runs out, it resumes ongoing work or else picks
 * any idle activity. On entry it requires Engineer.CurrentPOI, turns to the point's rotation,
 * draws a duration and replaces any previous loader. It watches the point's status the same way
 * the leaving state does: inaccessible freezes and pins the engineer, valid unfreezes it, and
 * destroyed hands the loader to the destroyed state. On a normal exit the loader goes to the
 * leaving state for the out motion instead of being deleted.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
  public sealed class GCU3EngineerRecreativeState : IEngineerFSMState, IControlledByPOIEngineerFSMState
  {
    private GCU3EngineerRecreativeStateParameters _parameters;
    private float _remainingDuration;
    private GCU3EngineerControllerLoader _controllerLoader;
    private IEngineerPOI _recreativePOI;
    /// <summary>
    /// Set on destruction so OnExitState does not also hand the loader to the leaving state, which
    /// would leave two states holding it.
    /// </summary>
    private bool _recreativePOIDestroyed;

    public override bool HasLateUpdate => true;

    public GCU3EngineerRecreativeState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue)
      : base(engineer, stateId, nextStateId)
    {
      _parameters = engineer.RecreativeParameters;
    }

    public override void Delete()
    {
      base.Delete();

      _recreativePOI = null;
      _parameters = null;
    }

    public override void OnEnterState()
    {
      base.OnEnterState();

      _recreativePOI = Engineer.CurrentPOI;
      _recreativePOIDestroyed = false;
      if (_recreativePOI == null)
      {
        RequestStateEnd();
        return;
      }

      _recreativePOI.StatusChanged += OnRecreativePOIStatusChanged;

      // Only rotation is set here; position is left to the engineer's arrival and, while frozen,
      // to the late-update pin.
      AlignWith(_recreativePOI.Rotation);

      _remainingDuration = UnityEngine.Random.Range(_parameters.MinDuration, _parameters.MaxDuration);

      _controllerLoader?.Delete();
      _controllerLoader = new GCU3EngineerControllerLoader(_recreativePOI, _parameters.EngineerSpotsDatabase, Engineer.AnimationHandler);
      _controllerLoader.LoadAndApplyAnimatorController();
    }

    public override void OnUpdate(float deltaTime)
    {
      base.OnUpdate(deltaTime);

      _remainingDuration -= deltaTime;
      if (_remainingDuration <= 0f)
      {
        if (Engineer.TryResumeOngoingWork())
        {
          return;
        }

        Engineer.GoToAnyIdleActivity();
      }
    }

    public override void OnLateUpdate(float deltaTime)
    {
      base.OnLateUpdate(deltaTime);

      if (Engineer.Frozen)
      {
        // Pins position and rotation to the point every late update while frozen, so animation
        // cannot carry the engineer off it.
        Engineer.transform.SetPositionAndRotation(_recreativePOI.Location, _recreativePOI.Rotation);
      }
    }

    public override void OnExitState()
    {
      base.OnExitState();

      if (_recreativePOI != null)
      {
        _recreativePOI.StatusChanged -= OnRecreativePOIStatusChanged;
      }

      //On switch vers le state pour jouer la transition de sortie d'idle état en cours pour informer de la fin du besoin.
      if (!_recreativePOIDestroyed)
      {
        Engineer.LeavingPOIState.SetupOutMotion(_controllerLoader);
      }
      
      // Clears the reference without deleting it, because the leaving state or the destroyed state
      // now owns the loader.
      _controllerLoader = null;
      _recreativePOI = null;
      Engineer.Freeze(false);
    }

    private void AlignWith(Quaternion rotation)
    {
      Engineer.transform.rotation = rotation;
    }

    private void OnRecreativePOIStatusChanged(EngineerPOIStatus status)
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
          _recreativePOIDestroyed = true;
          Engineer.POIDestroyedState.SetupOutMotion(_controllerLoader);
          ParentFsm.TryTransitionToState((int)GCU3Engineer.States.POIDestroyed);
          break;
        default:
          throw new NotImplementedException();
      }
    }
  }

  [Serializable]
  public class GCU3EngineerRecreativeStateParameters
  {
    [Tooltip("Database containing animator controllers depending on POI")]
    [SerializeField]
    private Drasario.GCU3.Game.PerformanceShop.EngineerSpotsDatabase _engineerSpotsDatabase;
    [Tooltip("Each time the POI state is entered, a lapse is computed between these values. It represents how much time (in seconds) before it ends")]
    [SerializeField, Drasario.Core.MinMax(0f, 600f)]

    private Vector2 _duration = new Vector2(8f, 60f);
    public float MinDuration => _duration.x;
    public float MaxDuration => _duration.y;
    public Drasario.GCU3.Game.PerformanceShop.EngineerSpotsDatabase EngineerSpotsDatabase => _engineerSpotsDatabase;
  }
}
