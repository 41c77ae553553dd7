// Stand-in for Unity's Input System package (UnityEngine.InputSystem.UI): not the package; the UI input module reads its actions (submit, cancel, move) when they are performed and sends the matching events to the selected object; no pointer device is connected.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerBehavior
    {
        SingleMouseOrPenButMultiTouchAndTrack,
        SingleUnifiedPointer,
        AllPointersAsIs,
    }

    public class InputSystemUIInputModule : BaseInputModule
    {
        [SerializeField] private InputActionAsset m_ActionsAsset;
        [SerializeField] private InputActionReference m_PointAction;
        [SerializeField] private InputActionReference m_MoveAction;
        [SerializeField] private InputActionReference m_SubmitAction;
        [SerializeField] private InputActionReference m_CancelAction;
        [SerializeField] private InputActionReference m_LeftClickAction;
        [SerializeField] private InputActionReference m_MiddleClickAction;
        [SerializeField] private InputActionReference m_RightClickAction;
        [SerializeField] private InputActionReference m_ScrollWheelAction;
        [SerializeField] private InputActionReference m_TrackedDevicePositionAction;
        [SerializeField] private InputActionReference m_TrackedDeviceOrientationAction;
        [SerializeField] private bool m_DeselectOnBackgroundClick = true;
        [SerializeField] private UIPointerBehavior m_PointerBehavior;
        [SerializeField] private float m_MoveRepeatDelay = 0.5f;
        [SerializeField] private float m_MoveRepeatRate = 0.1f;

        /// <summary>Submit/cancel state; part files read its eventData through reflection (by field name).</summary>
        private SubmitCancelState m_SubmitCancelState = new SubmitCancelState();

        private sealed class SubmitCancelState
        {
            public BaseEventData eventData;
        }

        private bool m_Hooked;

        public InputActionAsset actionsAsset
        {
            get => m_ActionsAsset;
            set
            {
                if (m_ActionsAsset == value)
                    return;
                Unhook();
                m_ActionsAsset = value;
                if (isActiveAndEnabled)
                    Hook();
            }
        }

        public InputActionReference point { get => m_PointAction; set => SwapAction(ref m_PointAction, value); }
        public InputActionReference move { get => m_MoveAction; set => SwapAction(ref m_MoveAction, value); }
        public InputActionReference submit { get => m_SubmitAction; set => SwapAction(ref m_SubmitAction, value); }
        public InputActionReference cancel { get => m_CancelAction; set => SwapAction(ref m_CancelAction, value); }
        public InputActionReference leftClick { get => m_LeftClickAction; set => SwapAction(ref m_LeftClickAction, value); }
        public InputActionReference middleClick { get => m_MiddleClickAction; set => SwapAction(ref m_MiddleClickAction, value); }
        public InputActionReference rightClick { get => m_RightClickAction; set => SwapAction(ref m_RightClickAction, value); }
        public InputActionReference scrollWheel { get => m_ScrollWheelAction; set => SwapAction(ref m_ScrollWheelAction, value); }
        public InputActionReference trackedDevicePosition { get => m_TrackedDevicePositionAction; set => SwapAction(ref m_TrackedDevicePositionAction, value); }
        public InputActionReference trackedDeviceOrientation { get => m_TrackedDeviceOrientationAction; set => SwapAction(ref m_TrackedDeviceOrientationAction, value); }

        public bool deselectOnBackgroundClick { get => m_DeselectOnBackgroundClick; set => m_DeselectOnBackgroundClick = value; }
        public UIPointerBehavior pointerBehavior { get => m_PointerBehavior; set => m_PointerBehavior = value; }
        public float moveRepeatDelay { get => m_MoveRepeatDelay; set => m_MoveRepeatDelay = value; }
        public float moveRepeatRate { get => m_MoveRepeatRate; set => m_MoveRepeatRate = value; }

        private void SwapAction(ref InputActionReference field, InputActionReference value)
        {
            if (field == value)
                return;
            var hooked = m_Hooked;
            Unhook();
            field = value;
            if (hooked)
                Hook();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_SubmitCancelState.eventData = new BaseEventData(eventSystem);
            Hook();
        }

        protected override void OnDisable()
        {
            Unhook();
            base.OnDisable();
        }

        private void Hook()
        {
            if (m_Hooked)
                return;
            m_Hooked = true;
            if (m_SubmitAction?.action != null) m_SubmitAction.action.performed += OnSubmitPerformed;
            if (m_CancelAction?.action != null) m_CancelAction.action.performed += OnCancelPerformed;
            if (m_MoveAction?.action != null) m_MoveAction.action.performed += OnMovePerformed;
        }

        private void Unhook()
        {
            if (!m_Hooked)
                return;
            m_Hooked = false;
            if (m_SubmitAction?.action != null) m_SubmitAction.action.performed -= OnSubmitPerformed;
            if (m_CancelAction?.action != null) m_CancelAction.action.performed -= OnCancelPerformed;
            if (m_MoveAction?.action != null) m_MoveAction.action.performed -= OnMovePerformed;
        }

        private void OnSubmitPerformed(InputAction.CallbackContext context) => SendToSelected(ExecuteEvents.submitHandler);

        private void OnCancelPerformed(InputAction.CallbackContext context) => SendToSelected(ExecuteEvents.cancelHandler);

        private void OnMovePerformed(InputAction.CallbackContext context)
        {
            var system = eventSystem;
            if (system == null || system.currentSelectedGameObject == null)
                return;
            var value = context.ReadValue<Vector2>();
            var data = GetAxisEventData(value.x, value.y, 0.6f);
            if (data.moveDir != MoveDirection.None)
                ExecuteEvents.Execute(system.currentSelectedGameObject, data, ExecuteEvents.moveHandler);
        }

        private void SendToSelected<THandler>(ExecuteEvents.EventFunction<THandler> handler) where THandler : IEventSystemHandler
        {
            var system = eventSystem;
            if (system == null || system.currentSelectedGameObject == null)
                return;
            var data = m_SubmitCancelState.eventData ?? (m_SubmitCancelState.eventData = new BaseEventData(system));
            data.Reset();
            ExecuteEvents.Execute(system.currentSelectedGameObject, data, handler);
        }

        /// <summary>No pointer device: nothing to poll. Navigation comes from the actions' performed callbacks.</summary>
        public override void Process() { }
    }

    public class MultiplayerEventSystem : EventSystem
    {
        [SerializeField] private GameObject m_PlayerRoot;

        public GameObject playerRoot
        {
            get => m_PlayerRoot;
            set => m_PlayerRoot = value;
        }
    }
}
