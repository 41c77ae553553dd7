/*
 * Flips the active state of one GameObject each time the configured key is pressed. Because of
 * ExecuteInEditMode, the check also runs in the editor, and it does nothing while no object is
 * assigned.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [ExecuteInEditMode]
    public class EnableGameObjectOnKeyDown : MonoBehaviour
    {
        [SerializeField]
        private GameObject _object;

        [SerializeField]
        private KeyCode _keycode;

        private void Update()
        {
            if (_object == null)
                return;
                
            if (Input.GetKeyDown(_keycode))
            {
                if (_object.activeSelf)
                    _object.SetActive(false);
                else
                    _object.SetActive(true);
            }
        }
    }
}
