using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
#if FMODUNITY_AVAILABLE
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
#endif // FMODUNITY_AVAILABLE

namespace Drasario.GCU3.UI
{
    public sealed class OptionSelector : Selectable
    {
        #region Inspector
        [SerializeField] private OptionSelectorButton _buttonLeft;
        [SerializeField] private OptionSelectorButton _buttonRight;
        [SerializeField] private TextMeshProUGUI _mainText;
        [SerializeField] private LocalizedTextMeshPro _localizedMainText;
        #endregion Inspector

        #region Fields
        private InputSystemCustomUIInputModule _inputSystemCustomUIInputModule;
        private List<string> _textDataList = new List<string>();
        private bool _useLocalizedTexts = false;
        private int _currentIndex = -1;
        private Action<int, string> _selectionChangedEvent;
        private Action<int, string> _onSelectedEvent;
        #endregion Fields

        #region Properties
        public int CurrentIndex => _currentIndex;
        #endregion Properties

        #region Events
        public event Action<int, string> SelectionChanged
        {
            add
            {
                _selectionChangedEvent -= value;
                _selectionChangedEvent += value;
            }
            remove
            {
                _selectionChangedEvent -= value;
            }
        }

        public event Action<int, string> OnSelected
        {
            add
            {
                _onSelectedEvent -= value;
                _onSelectedEvent += value;
            }
            remove
            {
                _onSelectedEvent -= value;
            }
        }
        #endregion Events

        #region Methods

        private void OnLeftButtonPressed()
        {
            int previousIndex = _currentIndex;
            GoLeft();
            Select();

            if (previousIndex != _currentIndex)
            {
                _selectionChangedEvent?.Invoke(_currentIndex, GetTextDataFromIndex(_currentIndex));
            }
        }

        private void OnRightButtonPressed()
        {
            int previousIndex = _currentIndex;
            GoRight();
            Select();

            if (previousIndex != _currentIndex)
            {
                _selectionChangedEvent?.Invoke(_currentIndex, GetTextDataFromIndex(_currentIndex));
            }
        }

        private void OnMouseVisibilityChanged(bool visible)
        {
            if (!visible && currentSelectionState == SelectionState.Highlighted)
            {
                DoStateTransition(SelectionState.Normal, true);
                return;
            }

            if (visible)
            {
                DoStateTransition(currentSelectionState, true);
            }
        }

        public void Initialize(in IReadOnlyList<string> textDatasList, in int defaultIndex, bool useLocalizedTexts = false)
        {
            _useLocalizedTexts = useLocalizedTexts;

            _localizedMainText.enabled = _useLocalizedTexts;

            _textDataList = new List<string>();
            _textDataList.AddRange(textDatasList);
            _currentIndex = Math.Min(defaultIndex, _textDataList.Count - 1);

            UpdateText();
            UpdateButtonsInteractibility();
        }

        /// <summary>
        /// Forcer avec un sélecteur d'option à se déplacer vers un index "interdit"
        /// </summary>
        public bool TryForceIndex(int newIndex)
        {
            if (_textDataList == null || newIndex < 0 || newIndex >= _textDataList.Count)
            {
                return false;
            }

            if (_currentIndex != newIndex)
            {
                _currentIndex = newIndex;

                UpdateText();
                UpdateButtonsInteractibility();
                _selectionChangedEvent?.Invoke(_currentIndex, GetTextDataFromIndex(_currentIndex));
            }

            return true;
        }
        #endregion Methods

        #region Monobehaviour Methods
        protected override void Start()
        {
            if (Application.isPlaying)
            {
                _buttonLeft.onClick.AddListener(OnLeftButtonPressed);
                _buttonRight.onClick.AddListener(OnRightButtonPressed);
            }
        }

        protected override void OnDestroy()
        {
            _buttonLeft?.onClick?.RemoveListener(OnLeftButtonPressed);
            _buttonRight?.onClick?.RemoveListener(OnRightButtonPressed);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            _inputSystemCustomUIInputModule = InputSystemCustomUIInputModule.Module();
            if (_inputSystemCustomUIInputModule != null)
            {
                _inputSystemCustomUIInputModule.MouseVisibilityChanged += OnMouseVisibilityChanged;
            }
        }

        protected override void OnDisable()
        {
            if (_inputSystemCustomUIInputModule != null)
            {
                _inputSystemCustomUIInputModule.MouseVisibilityChanged -= OnMouseVisibilityChanged;
                _inputSystemCustomUIInputModule = null;
            }

            base.OnDisable();
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (eventData.moveDir == MoveDirection.Left)
            {
                int previousIndex = _currentIndex;
                GoLeft();
                eventData.Use();
#if FMODUNITY_AVAILABLE
                if (SendEventIfIndexChanged(previousIndex))
                {
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.MenuValueChange);
                }
#else
                SendEventIfIndexChanged(previousIndex);
#endif // FMODUNITY_AVAILABLE
                _buttonLeft.TrySetPressedState();
            }
            else if (eventData.moveDir == MoveDirection.Right)
            {
                int previousIndex = _currentIndex;
                GoRight();
                eventData.Use();
#if FMODUNITY_AVAILABLE
                if (SendEventIfIndexChanged(previousIndex))
                {
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.MenuValueChange);
                }
#else
                SendEventIfIndexChanged(previousIndex);
#endif // FMODUNITY_AVAILABLE
                _buttonRight.TrySetPressedState();
            }
            else
            {
                base.OnMove(eventData);
            }
        }

        public void UpdateRightButtonInteractibility(bool isInteractable)
        {
            _buttonRight.interactable = isInteractable;
        }

        public void SetInteractable(bool isInteractable)
        {
            interactable = isInteractable;

            if (isInteractable)
            {
                UpdateButtonsInteractibility();
            }
            else
            {
                _buttonLeft.interactable = false;
                _buttonRight.interactable = false;
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            _onSelectedEvent?.Invoke(_currentIndex, GetTextDataFromIndex(_currentIndex));
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            if (state == SelectionState.Highlighted && !Cursor.visible)
            {
                base.DoStateTransition(SelectionState.Normal, instant);
                return;
            }

            base.DoStateTransition(state, instant);
        }

        #endregion Monobehaviour Methods

        #region Private Methods
        private void GoLeft()
        {
            if (_currentIndex > 0)
            {
                --_currentIndex;

                UpdateText();
                UpdateButtonsInteractibility();
            }
        }

        private void GoRight()
        {
            int maxIndex = _textDataList.Count - 1;
            if (_currentIndex < maxIndex)
            {
                ++_currentIndex;

                UpdateText();
                UpdateButtonsInteractibility();
            }
        }

        private string GetTextDataFromIndex(int index)
        {
            if (index >= 0 && index < _textDataList.Count)
            {
                return _textDataList[_currentIndex];
            }

            return string.Empty;
        }

        private void UpdateText()
        {
            string textData = GetTextDataFromIndex(_currentIndex);

            if (!_useLocalizedTexts)
            {
                _mainText.text = textData;
            }
            else
            {
                _localizedMainText.SetUniqueId(textData);
            }
        }

        private bool SendEventIfIndexChanged(int previousIndex)
        {
            if(previousIndex != _currentIndex)
            {
                _selectionChangedEvent?.Invoke(_currentIndex, GetTextDataFromIndex(_currentIndex));
                return true;
            }
            return false;
        }

        private void UpdateButtonsInteractibility()
        {
            _buttonLeft.interactable = _currentIndex > 0;
            _buttonRight.interactable = _currentIndex < (_textDataList.Count - 1);
        }
        #endregion Private Methods
    }
}
