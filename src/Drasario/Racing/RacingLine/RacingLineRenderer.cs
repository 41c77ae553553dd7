/*
 * MonoBehaviour that owns one RacingLineMesh, advances it every frame unless the game is paused,
 * and forwards visibility and draw option calls to it. CreateMesh must run before the forwarding
 * methods, which assume the mesh exists. OnDestroy unregisters from the pause manager and destroys
 * the mesh.
 */
using Drasario.Common;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.RacingLine
{
    public class RacingLineRenderer : MonoBehaviour, IPausable
    {
        /// <summary>
        /// False until CreateMesh has run, so callers can query this before the mesh is built.
        /// </summary>
        public bool IsShown => _racingLineMesh != null && _racingLineMesh.IsShown;
        
        private RacingLineMesh _racingLineMesh;
        private bool _isGamePaused;

        public void CreateMesh(RacingLineViewComponent racingLineViewComponent)
        {
            var racer = racingLineViewComponent.Racer;
            var raceMode = racer.RaceMode;
            // Dynamics is null when the vehicle actor has no dynamics module, and it is passed on
            // as null in that case.
            var dynamics = racer.VehicleActor.DynamicsModule?.Dynamics;

            _racingLineMesh = new RacingLineMesh(dynamics, racingLineViewComponent);
        }

        public void Start()
        {
            PauseManager.Instance.RegisterPausable(this);
        }

        public void OnDestroy()
        {
            // The pause manager may already be gone when this object is destroyed, so it is
            // checked before unregistering.
            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }
            
            if (_racingLineMesh != null)
            {
                _racingLineMesh.Destroy();
                _racingLineMesh = null;
            }
        }
        
        public void OnGamePaused()
        {
            _isGamePaused = true;
        }

        public void OnGameResumed()
        {
            _isGamePaused = false;
        }

        public void ResetStartDelay()
        {
            _racingLineMesh.ResetStartDelay();
        }

        public void ShowMeshFading(bool isShown)
        {
            _racingLineMesh.ShowMesh(isShown);
        }

        public void ShowMeshInstant(bool isShown)
        {
            // Passes 0 as the second ShowMesh argument, whereas the fading variant leaves it to
            // ShowMesh's default.
            _racingLineMesh.ShowMesh(isShown, 0);
        }

        public void Update()
        {
            // The null check covers frames that run before CreateMesh and frames after OnDestroy.
            if (_isGamePaused || _racingLineMesh == null)
            {
                return;
            }
            
            _racingLineMesh.TryUpdate(Time.deltaTime);
        }

        public void UpdateDrawOptions(in RacingLineDrawOptions newDrawOptions)
        {
            _racingLineMesh.UpdateDrawOptions(newDrawOptions);
        }
    }
}
