/*
 * Mirrors the game's pause state into ECS. Enabling the manager creates one entity holding
 * PauseStatusComponentData in the main world of the CommonDOTSManager scene singleton, the pause
 * and resume callbacks overwrite its IsPaused flag, and disabling destroys it. Every access finds
 * the entity through one stored query, so systems can read the flag as a singleton.
 */
using Unity.Entities;
using Drasario.Common;

namespace Drasario.DOTS
{
    public class DOTSPauseManager : IGenericManager<DOTSPauseManager>, IPausable
    {
        #region Fields
        private EntityQuery _pauseStatusSingletonQuery;
        #endregion // Fields

        #region Methods
        #region MonoBehaviour
        protected override void OnEnable()
        {
            base.OnEnable();

            // Create PauseStatus entity
            EntityManager theEntityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            // GetSingletonEntity, used here and in the callbacks, needs exactly one matching
            // entity. A second enabled instance, or any other entity with this component, makes
            // those calls throw.
            theEntityManager.CreateEntity(typeof(PauseStatusComponentData));

            _pauseStatusSingletonQuery = theEntityManager.CreateEntityQuery(ComponentType.ReadWrite<PauseStatusComponentData>());
            theEntityManager.SetComponentData(_pauseStatusSingletonQuery.GetSingletonEntity(), new PauseStatusComponentData { IsPaused = false });
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld() != null)
            {
                // Skipped when the main world is gone, since there is then no EntityManager to
                // destroy the entity through.
                BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.DestroyEntity(_pauseStatusSingletonQuery.GetSingletonEntity());
            }
        }
        #endregion // MonoBehaviour

        #region Callbacks
        public void OnGamePaused()
        {
            EntityManager theEntityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            theEntityManager.SetComponentData(_pauseStatusSingletonQuery.GetSingletonEntity(), new PauseStatusComponentData { IsPaused = true });
        }

        public void OnGameResumed()
        {
            EntityManager theEntityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            theEntityManager.SetComponentData(_pauseStatusSingletonQuery.GetSingletonEntity(), new PauseStatusComponentData { IsPaused = false });
        }
        #endregion
        #endregion
    }
}
