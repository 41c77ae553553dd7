/*
 * Holds an on/off state and, in Start, applies the inspector's starting state by calling the
 * virtual Switch, so subclass overrides such as object toggling also run at start. With None
 * nothing is called and IsOn stays false.
 */
using UnityEngine;

namespace Drasario.Core
{
    public abstract class ISwitcher : MonoBehaviour
    {
        [SerializeField] private StartingState _startingState;
        private bool _isOn;

        public bool IsOn => _isOn;

        public virtual void Switch(bool isOn)
        {
            _isOn = isOn;
        }
        protected virtual void Start()
        {
            switch (_startingState)
            {
                case StartingState.On:
                    Switch(true);
                    break;
                case StartingState.Off:
                    Switch(false);
                    break;
                default:
                    break;
            }
        }

        private enum StartingState
        {
            None,
            On,
            Off,
        }
    }
}
