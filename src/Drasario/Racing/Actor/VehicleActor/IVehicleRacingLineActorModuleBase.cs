/*
 * Abstract base for a vehicle's racing-line module. Subclasses supply the vehicle actor, the
 * dynamics, racing-line and checkpoint setup, activation and deletion. The base gives empty
 * virtual handlers for actor-module add, remove, attach and detach events, so a subclass overrides
 * only the events it needs.
 */
using Drasario.Game.Actor;
using Drasario.Vehicle;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleRacingLineActorModuleBase : IVehicleRacingLineActorModule
{
    #region Fields and properties

    public abstract VehicleActor VehicleActor { get; }
    public abstract Dynamics     Dynamics     { get; }

    #endregion

    #region IVehicleRacingLineActorModule interface

    public abstract void CreateRacingLineAndCheckpointComponents(int lapCount, Drasario.RacingLine.DOTS.RacingLineDataContainer racingLineDataContainer);

    #endregion

    #region IDeletable interface

    public abstract void Delete();

    #endregion

    #region IVehicleModule interface

    public abstract void Deactivate();

    public abstract void Activate();

    public abstract void Initialize(Dynamics dynamics);

    #endregion

    #region Protected methods

    /// <summary>
    /// The subclass shown calls this first and ScheduleRacingLineAnalysisInitialization second,
    /// from CreateRacingLineAndCheckpointComponents.
    /// </summary>
    protected abstract void CreateRacingLineAnalysisComponents(int raceLapCount, Drasario.RacingLine.DOTS.RacingLineDataContainer racingLineDataContainer);

    protected abstract void ScheduleRacingLineAnalysisInitialization();

    #endregion

    // Can be overriden

    #region IActorModuleBase interface

    public virtual void OnModuleAdded(IActorModule addedModule) { }

    public virtual void OnModuleRemoved(IActorModule removedModule) { }

    public virtual void OnModuleAttached() { }

    public virtual void OnModuleDetached() { }

    #endregion
}
}
