/*
 * Holds serialized nickname text and picture references, but Awake destroys the component's own
 * game object at once, so neither reference is read here.
 */
using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Menu.UI
{
    public class PlayerInfoComponent : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _userNicknameText;
        [SerializeField]
        private RawImage _userPictureImage;

        private void Awake()
        {
            DestroyImmediate(gameObject);
        }

        private void Start()
        {
        }
    }
}
