/*
 * Abstract builder that turns one build request from a vehicle actor factory into a vehicle actor.
 * Subclasses supply resource preloading, an asynchronous creation operation, the current creation
 * step and a hierarchy object. They raise events when the step changes and when creation
 * completes, with both a synchronous and a task-returning completion event. The builder owns its
 * request: Delete deletes the request and drops the reference to the factory.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorBuilder : IActorBuilder, IDeletable
    {
        private IVehicleActorBuildRequest _buildRequest;
        private IVehicleActorFactory _parentFactory;

        public abstract bool IsCreationComplete { get; }
        public abstract int CurrentCreationStep { get; }
        public abstract bool IsHierarchyCreated { get; }
        public IVehicleActorFactory ParentFactory => _parentFactory;
        public IVehicleActorBuildRequest BuildRequest => _buildRequest;
        public abstract UnityEngine.GameObject HierarchyObject { get; }


        public IVehicleActorBuilder(IVehicleActorBuildRequest buildRequest, IVehicleActorFactory parentFactory)
        {
            _buildRequest = buildRequest;
            _parentFactory = parentFactory;
        }

        public virtual void Delete()
        {
            if (_buildRequest != null)
            {
                _buildRequest.Delete();
                _buildRequest = null;
            }
            _parentFactory = null;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to these helpers, including evaluation of
        /// their message arguments, are removed unless the DEBUG_ACTOR_FACTORY symbol is defined.
        /// </summary>
        [Conditional("DEBUG_ACTOR_FACTORY")]
        protected void LogWarning(string message) { Logger.LogWarning(GetType().ToString(), message); }

        [Conditional("DEBUG_ACTOR_FACTORY")]
        protected void LogError(string message) { Logger.LogError(GetType().ToString(), message); }
        public abstract void PreloadResources();
        public abstract IAsyncOperation CreateInstanceAsyncOperation();

        public abstract event Action<IVehicleActor> CreationCompletedEvent;
        public abstract event Func<IVehicleActor, System.Threading.Tasks.Task> CreationCompletedAsync;
        public abstract event Action<IVehicleActor, int> CreationStepChangedEvent;
    }
}
