/*
 * Photo-mode menu that turns user input into events. Picking an environment in the dropdown raises
 * EnvironmentChosenEvent with the option index. SwitchTransparentMode flips a flag and raises
 * SwitchTransparentModeEvent with the flag and the Snapshot layer index.
 * DisplayEnvironemntsDropdown fills the dropdown from environment names in list order, so indices
 * line up with the list. Awake wires the dropdown, resolves the layer and hides the menu, and
 * every hide also activates the free-look camera object.
 */
using Drasario.Core.UI;
using Drasario.CoreUI;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.Game.PhotoMode
{
    /// <summary>
    /// Carries the chosen dropdown index.
    /// </summary>
    [Serializable]
    public class EnvironmentChosenEvent : UnityEvent<int>
    {
    }

    /// <summary>
    /// Carries the new transparent flag and the layer index, in that order.
    /// </summary>
    [Serializable]
    public class SwitchTransparentModeEvent : UnityEvent<bool, int>
    {
    }

    public class PhotoModeUIManager : IMenu, IToggleableUI
    {
        #region SERIALIZED FIELDS

        [Header("UIManager")]
        [SerializeField]
        private Transform _rootPhotoModeUI;

        [SerializeField]
        private TMP_Dropdown _environmentDropdown;

        [SerializeField]
        private PhotoModeToggleableUI _visualAidUI;

        [SerializeField]
        private GameObject _cameraFreeLook;

        #endregion

        #region PRIVATE FIELDS

        private EnvironmentChosenEvent _environmentChosenEvent = new EnvironmentChosenEvent();
        private SwitchTransparentModeEvent _switchTransparentModeEvent = new SwitchTransparentModeEvent();
        /// <summary>
        /// Starts false, so the first SwitchTransparentMode call sends true.
        /// </summary>
        private bool _isTransparentMode = false;
        /// <summary>
        /// Replaced in Awake by the Snapshot layer lookup, which gives -1 if no layer has that
        /// name.
        /// </summary>
        private int _transparentLayer = 9;
        private RectTransform _visualAidUIRectTransform;

        #endregion

        #region PUBLIC METHODS

        public EnvironmentChosenEvent EnvironmentChosenEvent => _environmentChosenEvent;
        public SwitchTransparentModeEvent SwitchTransparentModeEvent => _switchTransparentModeEvent;
        public Transform RootPhotoModeUI => _rootPhotoModeUI;
        public PhotoModeToggleableUI VisualAidUI => _visualAidUI;
        public RectTransform VisualAidUIRectTransform
        {
            get => _visualAidUIRectTransform;
            set => _visualAidUIRectTransform = value;
        }

        public bool IsShown => gameObject.activeSelf;

        #endregion

        #region PRIVATE METHODS

        protected override void Awake()
        {
            base.Awake();

            // Registered once here and removed in OnDestroy.
            _environmentDropdown.onValueChanged.AddListener(OnEnvironmentDropDownValueChanged);
            _transparentLayer = LayerMask.NameToLayer("Snapshot");

            // Requires _visualAidUI to be assigned; callers then read the cached value through
            // VisualAidUIRectTransform.
            _visualAidUIRectTransform = _visualAidUI.GetComponent<RectTransform>();
            // Starting hidden goes through the override below, so the free-look object is
            // activated at startup as well.
            Hide();
        }

        protected override void OnDestroy()
        {
            if (_environmentDropdown != null)
            {
                // Removed before the base teardown, and the field is cleared so that a repeat pass
                // skips this block.
                _environmentDropdown.onValueChanged?.RemoveListener(OnEnvironmentDropDownValueChanged);
                _environmentDropdown = null;
            }

            base.OnDestroy();
        }

        public override void Hide()
        {
            base.Hide();
            // Only Hide touches the free-look object; the inherited Show leaves it as it is.
            _cameraFreeLook.SetActive(true);
        }

        public void DisplayEnvironemntsDropdown(List<PhotoModeEnvironment> environments)
        {
            _environmentDropdown.gameObject.SetActive(true);

            // Replaces every option. Since the dropdown reports an index, option i corresponds to
            // environments[i].
            List< TMP_Dropdown.OptionData> dropDownList = new List<TMP_Dropdown.OptionData>(environments.Count);
            foreach (var environment in environments)
            {
                dropDownList.Add(new TMP_Dropdown.OptionData(environment.Name));
            }

            _environmentDropdown.options = dropDownList;
        }

        public void SwitchTransparentMode()
        {
            _isTransparentMode = !_isTransparentMode;
            _switchTransparentModeEvent.Invoke(_isTransparentMode, _transparentLayer);
        }

        /// <summary>
        /// Flips a panel between shown and hidden according to its current IsShown.
        /// </summary>
        private void ToggleUI(PhotoModeToggleableUI uiParent)
        {
            if (uiParent.IsShown)
                uiParent.Hide();
            else
                uiParent.Show();
        }

        private void OnEnvironmentDropDownValueChanged(int value)
        {
            // Forwards the raw index without a range check.
            _environmentChosenEvent.Invoke(value);
        }

        #endregion
    }
}
