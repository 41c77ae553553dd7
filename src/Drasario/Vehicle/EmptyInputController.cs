/*
 * Stands in as a vehicle input controller that does nothing each update. It strips every
 * input-related component from its entity, including the player and current-controller components
 * that the assistance mixer's RefreshComponents always adds.
 */
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class EmptyInputController : VehicleInputController
    {
        /// <summary>
        /// Static shared instance, created when the class is first used.
        /// </summary>
        internal static EmptyInputController Instance = new EmptyInputController();
        public EmptyInputController() : base() { }

        #region Interface

        public override void UpdateControls(float deltaTime) {}
        public override void RefreshComponents(EntityManager entityManager, Entity entity)
        {
            // All six component types are removed whether present or not.
            entityManager.RemoveComponent<AssistanceInputControllersMixingComponentData>(entity);
            entityManager.RemoveComponent<AssistanceRatiosMultipliersComponentData>(entity);
            entityManager.RemoveComponent<PlayerInputControllerComponentData>(entity);
            entityManager.RemoveComponent<AiInputControllerComponentData>(entity);
            entityManager.RemoveComponent<CurrentInputControllerComponentData>(entity);
            entityManager.RemoveComponent<ShouldBypassPlayerInputsComponentData>(entity);
        }

        #endregion
    }
}
