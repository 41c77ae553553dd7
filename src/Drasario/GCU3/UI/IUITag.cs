/*
 * Base component for UI tags that can mark themselves ineligible: SetEligibility toggles a
 * not-eligible container, and that container's optional PlayableDirector plays or resets a
 * negative animation.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.UI
{
    public class IUITag : MonoBehaviour
    {
        #region Inspector Data
        [SerializeField] private GameObject _notEligibleContainer = null;
        #endregion

        #region Public Interface

        public virtual void SetEligibility(bool isEligible)
        {
            _notEligibleContainer.SetActive(!isEligible);
        }

        public void PlayNegativeAnimation()
        {
            // Without a director on the container, both animation methods do nothing.
            PlayableDirector playableDirector = _notEligibleContainer.gameObject.GetComponent<PlayableDirector>();
            if (playableDirector != null)
            {
                playableDirector.RebuildGraph();
                playableDirector.Play();
            }
            
        }

        public void ResetNegativeAnimation()
        {
            PlayableDirector playableDirector = _notEligibleContainer.gameObject.GetComponent<PlayableDirector>();
            if (playableDirector != null)
            {
                // Jumping to the asset's duration and evaluating applies the final timeline frame
                // before the graph is stopped.
                playableDirector.time = playableDirector.playableAsset.duration;
                playableDirector.Evaluate();
                playableDirector.RebuildGraph();
                playableDirector.Stop();
            }
        }
        #endregion
    }
}
