/*
 * Abstract rendering module for a vehicle actor. Derived classes raise GraphicsUpdatedEvent and
 * AllPartsGraphicsInstantiated, report whether part meshes may be merged and are ready to be,
 * expose body renderer bounds and animated transforms, and refresh part rendering as a cancellable
 * Task. Only the module notification hooks have default empty bodies; every other member must be
 * implemented.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using System;
using UnityEngine;

using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;


namespace Drasario.Racing.Actor.VehicleActor
{

    public abstract class IVehicleActorRenderingModule : IActorModule, IDeletable
    {
        #region Event

        public abstract event Action     GraphicsUpdatedEvent;
        public abstract event Action     AllPartsGraphicsInstantiated;

        #endregion

        #region Properties

        public abstract bool IsMergeAllowed { get; }
        public abstract bool IsReadyForMerge { get; }
        
        #endregion

        #region Public functions

        public abstract void Delete();
        public abstract void Deactivate();
        public abstract void Activate();

        public abstract bool TryGetBodyRenderersBounds(out Bounds bounds);
        public abstract void UpdateChildrenGraphics();
        public abstract Task UpdatePartsRenderingAsync(CancellationToken cancellationToken);
        public abstract void OnAllPartsGraphicsInstantiated();
        public abstract void OnAllPartsGraphicsUpdated();

        public abstract bool HasAnimatedTransforms();
        public abstract List<Transform> GetAnimatedTransforms();

        public virtual void OnModuleAdded(IActorModule addedModule) { }
        public virtual void OnModuleRemoved(IActorModule removedModule) { }
        public virtual void OnModuleAttached() {}
        public virtual void OnModuleDetached() {}

        #endregion
    }
}
