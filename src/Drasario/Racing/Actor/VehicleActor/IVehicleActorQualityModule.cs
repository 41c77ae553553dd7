/*
 * Abstract base for the vehicle actor module that reports one quality level per category: parts
 * LOD, parts merge, parts animation, VFX, SFX and shadows. Each level is a read-only property that
 * a derived class supplies, together with the activate, deactivate and delete lifecycle. The
 * module notification hooks have empty virtual bodies, so subclasses override only the ones they
 * need.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Quality;
using UnityEngine;


namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorQualityModule : IActorModule, IDeletable
    {
        #region Properties

        public abstract VehiclePartsLODQuality  PartsLODQuality { get; }
        public abstract VehiclePartsMergeQuality PartsMergeQuality { get; }
        public abstract VehiclePartsAnimationQuality PartsAnimationQuality { get; }
        public abstract VehicleVFXQuality       VFXQuality      { get; }
        public abstract VehicleSFXQuality       SFXQuality      { get; }
        public abstract VehicleShadowsQuality   ShadowsQuality  { get; }
        
        #endregion

        #region Public functions

        public abstract void Delete();
        public abstract void Deactivate();
        public abstract void Activate();
        public virtual void OnModuleAdded(IActorModule addedModule) { }
        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        public virtual void OnModuleAttached() {}
        public virtual void OnModuleDetached() {}

        #endregion
    }
}
