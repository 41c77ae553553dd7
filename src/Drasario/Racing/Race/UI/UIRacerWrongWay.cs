/*
 * Polls the racing-line cache each Update to learn whether the viewed vehicle is driving the wrong
 * way. It calls StartWrongWay or StopWrongWay only when that state changes. RacerViewInitialized
 * caches the vehicle's dynamics entity and the cache system from the main DOTS world; Update needs
 * both.
 */
using Drasario.CoreUI;
using Drasario.DOTS;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle;
using TMPro;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Race.UI
{
    public class UIRacerWrongWay : UIRacerMetricsBehaviour
    {
        private bool _wrongWay;
        private Entity _dynamicsEntity = Entity.Null;
        private RacingLineDataCacheSystem _racingLineDataCacheSystem;

        /// <summary>
        /// The racerView parameter is not read; the entity comes from the Actor property.
        /// </summary>
        protected override void RacerViewInitialized(RacerView racerView)
        {
            Dynamics dynamics = Actor.DynamicsModule.Dynamics;
            _dynamicsEntity = dynamics.EntityECS;

            World mainWorld = CommonDOTSManager.Instance.GetMainWorld();
            _racingLineDataCacheSystem = mainWorld.GetExistingSystemManaged<RacingLineDataCacheSystem>();
        }

        protected override void OnDestroy()
        {
            _dynamicsEntity = Entity.Null;
            _racingLineDataCacheSystem = null;
            base.OnDestroy();
        }

        protected void Update()
        {
            if (Actor == null)
            {
                return;
            }

            RacingLineDataCacheSystem.RacingLineUserData racingLineDataCacheSystemUserData = new RacingLineDataCacheSystem.RacingLineUserData();
            // If there is no data for the entity, the state is left unchanged for this frame.
            if (_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(_dynamicsEntity, out racingLineDataCacheSystemUserData))
            {
                // Returns when the state is unchanged, so the hooks run only on a transition.
                if (racingLineDataCacheSystemUserData.isOnWrongWay == _wrongWay)
                {
                    return;
                }

                if (!_wrongWay)
                {
                    StartWrongWay();
                }
                else
                {
                    StopWrongWay();
                }
            }
        }

        /// <summary>
        /// Overrides must call base, or _wrongWay never changes and Update calls this again every
        /// frame.
        /// </summary>
        protected virtual void StartWrongWay()
        {
            _wrongWay = true;
        }
        
        protected virtual void StopWrongWay()
        {
            _wrongWay = false;
        }
    }
}
