/*
 * Keeps an inspector-hidden list of animation clips and finds the building it sits under at Start.
 * LoadClips puts these clips into the animator override controller of the engineer's first child
 * Animator, if it has one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class EngineerAnimationOverrider : MonoBehaviour
    {
        [SerializeField]
        [HideInInspector]
        private List<AnimationClip> _clips = new List<AnimationClip>();

        public List<AnimationClip> Clips => _clips;

        private IBuilding _building;

        private void Start()
        {
            _building = GetComponentInParent<IBuilding>();
        }

        private void OnDestroy()
        {
            _building = null;
        }

        private void LoadClips(PerformanceEngineer engineer)
        {
            Animator mainAnimator = engineer.GetComponentInChildren<Animator>();

            if (mainAnimator != null)
            {
                if (mainAnimator.runtimeAnimatorController is AnimatorOverrideController overrideController)
                {
                    for (int i = 0; i < Clips.Count; i++)
                    {
                        AnimationClip clip = Clips[i];
                        // The override is keyed by this clip's own name, so it only replaces a
                        // clip with the same name.
                        overrideController[clip.name] = clip;
                    }

                    // A zero-time update applies the new clips right away without moving the
                    // animation forward.
                    mainAnimator.Update(0f);
                }
            }
        }
    }
}
