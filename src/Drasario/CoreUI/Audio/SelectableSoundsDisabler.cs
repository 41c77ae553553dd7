/*
 * A component that can be placed on a UI object to mute four kinds of selectable sounds:
 * navigation, hover, submit and press. The static queries take the object and return true unless
 * it carries this component with that sound switched off. Every flag defaults to true, so adding
 * the component changes nothing until a flag is cleared.
 */
using UnityEngine;

namespace Drasario.CoreUI.Audio
{
    public class SelectableSoundsDisabler : MonoBehaviour
    {
        public bool AllowNavigationSound => _allowNavigationSound;
        public bool AllowHoverSound => _allowHoverSound;
        public bool AllowSubmitSound => _allowSubmitSound;
        public bool AllowPressSound => _allowPressSound;

        [SerializeField] private bool _allowNavigationSound = true;
        [SerializeField] private bool _allowHoverSound = true;
        [SerializeField] private bool _allowSubmitSound = true;
        [SerializeField] private bool _allowPressSound = true;

        /// <summary>
        /// Looks only at the given object itself, not at its parents or children. A null object
        /// yields no disabler.
        /// </summary>
        private static SelectableSoundsDisabler GetDisabler(GameObject gameObject)
        {
            if (gameObject == null) return null;

            return gameObject.GetComponent<SelectableSoundsDisabler>();
        }

        public static bool IsNavigationSoundAllowed(GameObject gameObject)
        {
            SelectableSoundsDisabler disabler = GetDisabler(gameObject);

            // With no component, or a null object, the sound is allowed. The other three queries
            // follow the same rule.
            if (disabler == null) return true;

            return disabler.AllowNavigationSound;
        }

        public static bool IsHoverSoundAlowed(GameObject gameObject)
        {
            SelectableSoundsDisabler disabler = GetDisabler(gameObject);

            if (disabler == null) return true;

            return disabler.AllowHoverSound;
        }

        public static bool IsSubmitSoundAllowed(GameObject gameObject)
        {
            SelectableSoundsDisabler disabler = GetDisabler(gameObject);

            if (disabler == null) return true;

            return disabler.AllowSubmitSound;
        }

        public static bool IsPressSoundAllowed(GameObject gameObject)
        {
            SelectableSoundsDisabler disabler = GetDisabler(gameObject);

            if (disabler == null) return true;

            return disabler.AllowPressSound;
        }
    }
}
