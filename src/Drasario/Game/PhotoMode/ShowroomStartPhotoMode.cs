/*
 * Button handler that, on click, loads the scene named PhotoMode additively, keeping the current
 * scene, and then hides the button so it cannot be pressed again while hidden.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Drasario.Game.PhotoMode
{
    public class ShowroomStartPhotoMode : MonoBehaviour
    {
        [SerializeField]
        private Button _photoModeButton;

        private void Awake()
        {
            // Registered once in Awake, with no matching removal.
            _photoModeButton.onClick.AddListener(StartPhotoMode);
        }

        private void StartPhotoMode()
        {
            SceneManager.LoadScene("PhotoMode", LoadSceneMode.Additive);

            _photoModeButton.gameObject.SetActive(false);
        }
    }
}
