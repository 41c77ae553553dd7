/*
 * Shows a yes/no confirmation box whose title and button labels come from localization ids and
 * whose position follows a target transform, clamped inside a bounding rectangle on every
 * LateUpdate while the menu is enabled. Callers pick an Initialize overload to set custom data,
 * label overrides and an optional anchor transform. The yes or no handler then clears the stored
 * data, hides the menu and raises ConfirmationChoosed with the choice and that data. The box is
 * kept inactive from Awake, and again whenever the UI is disabled, and LateUpdate activates it
 * only after positioning it.
 */
using System;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public sealed class ModalConfirmMenu : IModalEdgeBarsMenu<ModalConfirmMenuContext>, IToggleableUI
    {
        #region Fields

        [Header("Texts")]
        [SerializeField] private LocalizedTextMeshPro _confirmTitleLocalizedText;
        [SerializeField] private LocalizedTextMeshPro _yesLocalizedText;
        [SerializeField] private LocalizedTextMeshPro _noLocalizedText;

        [SerializeField] private LocalizedString _confirmTitleLocalizedString = new LocalizedString();
        [SerializeField] private LocalizedString _yesLocalizedString = new LocalizedString();
        [SerializeField] private LocalizedString _noLocalizedTextString = new LocalizedString();

        [Header("Confirm Box")]
        [SerializeField] private RectTransform _confirmDialogDefaultPosition;
        [SerializeField] private RectTransform _confirmDialogBox;
        [SerializeField] private RectTransform _confirmDialogBoundingBox;

        private Transform _confirmDialogBoxTarget;
        /// <summary>
        /// Pivot captured in Awake and restored by each Initialize call, undoing the pivot set by
        /// an earlier anchored call.
        /// </summary>
        private Vector2 _initialConfirmDialogBoxPivot = Vector3.zero;
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills it bottom-left, top-left, top-right,
        /// bottom-right, so index 0 holds the minimum corner and index 2 the maximum.
        /// </summary>
        private Vector3[] _confirmDialogBoundingBoxCorners = new Vector3[4];

        /// <summary>
        /// Payload handed back unchanged with the user's choice; it is set by Initialize and
        /// cleared as soon as a button is pressed.
        /// </summary>
        private object _currentData;

        private Action<bool, object> _confirmationChoosedEvent;

        #endregion

        #region Publics

        public event Action<bool, object> ConfirmationChoosed
        {
            // Removing before adding means a handler subscribed twice is still invoked once per
            // choice; removing a handler that is not present does nothing.
            add
            {
                _confirmationChoosedEvent -= value;
                _confirmationChoosedEvent += value;
            }

            remove => _confirmationChoosedEvent -= value;
        }

        #endregion

        #region Methods

        #region Unity Methods

        /// <summary>
        /// Preserve keeps this method from being removed by Unity's managed code stripping.
        /// </summary>
        [Preserve]
        public void OnYesButtonPressed()
        {
            // The data is moved to a local and the field cleared before Hide and the event, so a
            // listener that calls Initialize for a new confirmation keeps its new data.
            object data = _currentData;
            _currentData = null;
            Hide();

            _confirmationChoosedEvent?.Invoke(true, data);
        }

        [Preserve]
        public void OnNoButtonPressed()
        {
            object data = _currentData;
            _currentData = null;
            Hide();

            _confirmationChoosedEvent?.Invoke(false, data);
        }

        protected override void Awake()
        {
            base.Awake();

            // Records the prefab's pivot as the default and targets the default position until an
            // anchored Initialize overrides it.
            _initialConfirmDialogBoxPivot = _confirmDialogBox.pivot;
            _confirmDialogBoxTarget = _confirmDialogDefaultPosition;

            // Kept hidden until LateUpdate has moved it to its target, so it never shows at a
            // stale position.
            _confirmDialogBox.gameObject.SetActive(false);
        }

        /// <summary>
        /// Disabling hides the box immediately, but enabling does not show it; LateUpdate activates
        /// it after the first positioning.
        /// </summary>
        public override void EnableUI(bool enable)
        {
            base.EnableUI(enable);

            if (enable == false)
            {
                _confirmDialogBox.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the box follows where the target
        /// ended up this frame, then is clamped, and only then made visible.
        /// </summary>
        private void LateUpdate()
        {
            if (Enabled == false)
            {
                return;
            }

            _confirmDialogBox.transform.position = _confirmDialogBoxTarget.transform.position;
            ClampTargetPosition(_confirmDialogBox);

            if (_confirmDialogBox.gameObject.activeSelf == false)
            {
                _confirmDialogBox.gameObject.SetActive(true);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only an empty string selects the serialized default id, so passing no override keeps the
        /// prefab's texts. Pivot and target are reset to defaults so an earlier anchored call does
        /// not carry over.
        /// </summary>
        public void Initialize(in object customData = null, in string titleLocalizationIdOverride = "", in string yesLocalizationIdOverride = "",
            in string noLocalizationIdOverride = "")
        {
            _currentData = customData;

            _confirmTitleLocalizedText.SetUniqueId(titleLocalizationIdOverride != string.Empty ? titleLocalizationIdOverride : _confirmTitleLocalizedString.Identifier);
            _yesLocalizedText.SetUniqueId(yesLocalizationIdOverride != string.Empty ? yesLocalizationIdOverride : _yesLocalizedString.Identifier);
            _noLocalizedText.SetUniqueId(noLocalizationIdOverride != string.Empty ? noLocalizationIdOverride : _noLocalizedTextString.Identifier);

            _confirmDialogBox.pivot = _initialConfirmDialogBoxPivot;
            _confirmDialogBoxTarget = _confirmDialogDefaultPosition;
        }

        /// <summary>
        /// Runs the plain overload first, which resets pivot and target, then replaces both.
        /// Because LateUpdate copies the target's position onto the box, the pivot decides which
        /// corner sits on the target: (0,1) places the box's top-left corner there and (1,1) its
        /// top-right corner.
        /// </summary>
        public void Initialize(in Transform confirmBoxTransformPosition, in bool isTransformTopLeftAnchor, in object customData = null, in string titleLocalizationIdOverride = "", in string yesLocalizationIdOverride = "",
            in string noLocalizationIdOverride = "")
        {
            Initialize(customData, titleLocalizationIdOverride, yesLocalizationIdOverride, noLocalizationIdOverride);

            if (isTransformTopLeftAnchor)
            {
                _confirmDialogBox.pivot = new Vector2(0, 1);
            }
            else
            {
                _confirmDialogBox.pivot = new Vector2(1, 1);
            }

            _confirmDialogBoxTarget = confirmBoxTransformPosition;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clamps using the bounding box's world corners, raising the lower y limit by half the box
        /// height and lowering the upper x limit by half its width. For example, with corners (0,0)
        /// and (1000,600) and a 200 by 100 box, x is kept in [0, 900] and y in [50, 600].
        /// </summary>
        private void ClampTargetPosition(in RectTransform rectTransformToClamp)
        {
            Transform tr = rectTransformToClamp.transform;

            _confirmDialogBoundingBox.GetWorldCorners(_confirmDialogBoundingBoxCorners);

            float minX = _confirmDialogBoundingBoxCorners[0].x;
            float minY = _confirmDialogBoundingBoxCorners[0].y + rectTransformToClamp.rect.height * 0.5f;
            float maxX = _confirmDialogBoundingBoxCorners[2].x - (rectTransformToClamp.rect.width * 0.5f);
            float maxY = _confirmDialogBoundingBoxCorners[2].y;

            Vector3 pos = tr.position;

            pos.x = Mathf.Clamp(pos.x, minX, maxX);
            pos.y = Mathf.Clamp(pos.y, minY, maxY);

            tr.position = pos;
        }

        #endregion

        #region IGenericManager/BaseSceneSingleton Methods

        /// <summary>
        /// Drops every subscriber and the held references before the base teardown, so a destroyed
        /// menu raises no further choices.
        /// </summary>
        protected override void OnDestroy()
        {
            _confirmationChoosedEvent = null;

            _currentData = null;
            _confirmDialogBoxTarget = null;

            base.OnDestroy();
        }

        #endregion

        #endregion
    }
}
