/*
 * Shows a radio notification with a logo, song name and artist name, playing the timeline director
 * if one is set when shown and stopping it when hidden.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace Drasario.GCU3.UI.Radio
{
    public sealed class RadioNotificationUI : MonoBehaviour
    {
        [SerializeField] private Image _logo;
        [SerializeField] private TextMeshProUGUI _songName;
        [SerializeField] private TextMeshProUGUI _artistName;

        [SerializeField] private PlayableDirector _director;

        /// <summary>
        /// Each part is hidden when its value is missing: a null logo or a null or empty name
        /// deactivates that object, and unassigned references are skipped.
        /// </summary>
        public void Show(Sprite logo, string songName = null, string artistName = null)
        {
            if (_logo != null)
            {
                _logo.sprite = logo;
                _logo.gameObject.SetActive(logo != null);
            }

            if (_songName != null)
            {
                _songName.text = songName;
                _songName.gameObject.SetActive(!string.IsNullOrEmpty(songName));
            }

            if (_artistName != null)
            {
                _artistName.text = artistName;
                _artistName.gameObject.SetActive(!string.IsNullOrEmpty(artistName));
            }

            gameObject.SetActive(true);

            if (_director != null)
            {
                _director.Play();
            }
        }

        public void Hide()
        {
            if (_director != null)
            {
                _director.Stop();
            }
            
            gameObject.SetActive(false);
        }
    }
}
