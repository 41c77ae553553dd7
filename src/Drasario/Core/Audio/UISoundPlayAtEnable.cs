using UnityEngine;

namespace Drasario.Core.Audio
{
    /// <summary>
    /// A behaviour created for snippety reasons, plays a UISound when OnEnable is raised,
    /// by attributing the given audio clip in editor mode or with the given UISoundAction - prioritize the Clip if needed.
    /// </summary>
    public class UISoundPlayAtEnable : MonoBehaviour
    {
        [SerializeField] private UISoundAction _soundAction = UISoundAction.None;
        [SerializeField] private AudioClip _audioClip = null;

        private void OnEnable()
        {
            // The sound action is checked first here, while PlayCustomSound in UISoundPlayer tries
            // the clip first.
            if (_soundAction != UISoundAction.None)
            {
                UISoundManager.Instance.PlayUIAction(_soundAction);
            }
            else if (_audioClip != null)
            {
                UISoundManager.Instance.PlayUISound(_audioClip);
            }
        }
    }
}
