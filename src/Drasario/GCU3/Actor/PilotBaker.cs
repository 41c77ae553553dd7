/*
 * Defers turning a pilot into a static mesh. ScheduleBake stores the module and the quality. Each
 * Update waits until the animator is active and the quality mode is Static, then bakes once and
 * clears both references so later frames do nothing.
 */
using Drasario.GCU3.Pilot;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    public sealed class PilotBaker : MonoBehaviour
    {
        [SerializeField] private Animator _animator;
        
        private PilotQuality _pilotQuality;
        private PilotActorModule _pilotActorModule;
        
        private void OnDestroy()
        {
            _pilotQuality = null;
            _pilotActorModule = null;
        }

        public void ScheduleBake(PilotActorModule pilotActorModule, PilotQuality pilotQuality)
        {
            _pilotActorModule = pilotActorModule;
            _pilotQuality = pilotQuality;
        }

        private void Update()
        {
            if (_pilotActorModule == null)
            {
                return;
            }

            if (!_animator.isActiveAndEnabled)
            {
                return;
            }
            
            if (_pilotQuality.PilotQualitySettings != PilotQuality.PilotQualityMode.Static)
            {
                return;
            }
            
            BakePilot();
        }

        private void BakePilot()
        {
            AnimatorCullingMode currentMode = _animator.cullingMode;
            // Forces one animator evaluation even when culling would skip it, then restores the
            // prior mode, so the conversion captures the current pose.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animator.Update(Time.deltaTime);
            _animator.cullingMode = currentMode;
            
            _pilotActorModule.ConvertPilotToStaticMesh(_pilotQuality);

            _pilotActorModule = null;
            _pilotQuality = null;
        }
    }
}
