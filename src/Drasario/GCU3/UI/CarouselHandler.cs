/*
 * Plays the visual feedback of a carousel, namely its left and right arrow buttons and its row of
 * pips. Initialize stores an ICarouselUIDataProvider and sizes the pips group from it. Each Update
 * polls the provider's left and right press request flags, plays the matching button press and pip
 * step, then clears the flag. Without a provider, Update does nothing.
 */
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class CarouselHandler : MonoBehaviour
    {
        #region Serialized properties

        [SerializeField] 
        private OptionSelectorButton _buttonLeft;
        
        [SerializeField] 
        private OptionSelectorButton _buttonRight;

        [SerializeField] 
        private PipsGroup _pipsGroup;

        #endregion
        
        #region Private properties

        /// <summary>
        /// Read every frame and also written back to, so the provider and this handler share the
        /// press request flags.
        /// </summary>
        private ICarouselUIDataProvider _dataProvider;

        #endregion

        #region MonoBehaviour

        private void OnDestroy()
        {
            _dataProvider = null;
        }

        private void Update()
        {
            if (_dataProvider == null)
            {
                return;
            }

            if (_dataProvider.IsLeftPressRequested)
            {
                PlayLeftPressAnimation();
                // Clearing the flag consumes the request: a flag set several times between two
                // frames still plays the animation once.
                _dataProvider.IsLeftPressRequested = false;
            }

            if (_dataProvider.IsRightPressRequested)
            {
                PlayRightPressAnimation();
                _dataProvider.IsRightPressRequested = false;
            }
        }

        #endregion

        #region Public methods

        public void Initialize(ICarouselUIDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
            // A null provider still resets the pips group to zero pips, and leaves _dataProvider
            // null so Update stops polling.
            if (dataProvider == null)
            {
                InitializePipsGroup(0);
                return;
            }
            
            InitializePipsGroup(dataProvider.CarouselPipsCount);
        }

        public void PlayLeftPressAnimation()
        {
            _buttonLeft.TrySetPressedState();
            _pipsGroup.TrySelectPrevious();
        }

        public void PlayRightPressAnimation()
        {
            _buttonRight.TrySetPressedState();
            _pipsGroup.TrySelectNext();
        }

        #endregion

        #region Private methods

        private void InitializePipsGroup(int pipsCount)
        {
            // The count is passed by read-only reference.
            _pipsGroup.SetTabsNumber(in pipsCount);
        }
        
        #endregion
    }
}
