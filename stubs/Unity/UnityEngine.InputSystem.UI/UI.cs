// Stand-in for Unity's Input System package (UnityEngine.InputSystem.UI): not the package; each frame the UI input module reads its actions (those of the asset it is given) as the package's does: move, submit and cancel go to the selected object, the pointer's position and left click to what a raycast finds under it (enter, exit, down, up, click).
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
        [SerializeField] private bool m_DeselectOnBackgroundClick = true;
        [SerializeField] private float m_MoveRepeatDelay = 0.5f;
        [SerializeField] private float m_MoveRepeatRate = 0.1f;

        /// <summary>Submit/cancel state; part files read its eventData through reflection (by field name).</summary>
        private SubmitCancelState m_SubmitCancelState = new SubmitCancelState();

        private sealed class SubmitCancelState
        {
            public BaseEventData eventData;
        }

        public InputActionAsset actionsAsset
        {
            get => m_ActionsAsset;
            set
            {
                if (value == m_ActionsAsset)
                    return;
                m_ActionsAsset = value;
                m_PointAction = UpdateReferenceForNewAsset(m_PointAction);
                m_MoveAction = UpdateReferenceForNewAsset(m_MoveAction);
                m_SubmitAction = UpdateReferenceForNewAsset(m_SubmitAction);
                m_CancelAction = UpdateReferenceForNewAsset(m_CancelAction);
                m_LeftClickAction = UpdateReferenceForNewAsset(m_LeftClickAction);
                m_MiddleClickAction = UpdateReferenceForNewAsset(m_MiddleClickAction);
                m_RightClickAction = UpdateReferenceForNewAsset(m_RightClickAction);
                m_ScrollWheelAction = UpdateReferenceForNewAsset(m_ScrollWheelAction);
            }
        }

        /// <summary>The action of the same map and name in the module's (new) actions asset.</summary>
        private InputActionReference UpdateReferenceForNewAsset(InputActionReference reference)
        {
            var action = reference?.action;
            var newAction = action?.actionMap == null ? null : m_ActionsAsset?.FindActionMap(action.actionMap.name)?.FindAction(action.name);
            return newAction == null ? null : InputActionReference.Create(newAction);
        }

        public InputActionReference point { get => m_PointAction; set => m_PointAction = value; }
        public InputActionReference move { get => m_MoveAction; set => m_MoveAction = value; }
        public InputActionReference submit { get => m_SubmitAction; set => m_SubmitAction = value; }
        public InputActionReference cancel { get => m_CancelAction; set => m_CancelAction = value; }
        public InputActionReference scrollWheel { get => m_ScrollWheelAction; set => m_ScrollWheelAction = value; }

        public float moveRepeatDelay { get => m_MoveRepeatDelay; set => m_MoveRepeatDelay = value; }
        public float moveRepeatRate { get => m_MoveRepeatRate; set => m_MoveRepeatRate = value; }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_SubmitCancelState.eventData = new BaseEventData(eventSystem);
        }

        private PointerEventData m_PointerData;
        private MoveDirection m_LastMoveDirection = MoveDirection.None;
        private float m_NextMoveTime;

        /// <summary>
        /// Each frame, as the package's module: move, submit and cancel from their actions go to the selected
        /// object (move at once, then repeated after moveRepeatDelay every moveRepeatRate while held); the
        /// pointer (the point action's position) enters and exits what a raycast finds under it, and the left
        /// click action presses what is under it and clicks it when released over the same object.
        /// </summary>
        public override void Process()
        {
            var system = eventSystem;
            if (system == null)
                return;
            if (system.sendNavigationEvents)
                ProcessNavigation(system);
            // Only the left click action is handled. The middle click, right click and scroll
            // wheel references are kept in step by the actionsAsset setter, but they raise no
            // events here. There are also no drag events or double-click counting, unlike the
            // package's module, which handles all of these.
            ProcessPointer(system);
        }

        private static bool Performed(InputActionReference reference)
            => reference != null && reference.action != null && reference.action.enabled && reference.action.WasPerformedThisFrame();

        private void ProcessNavigation(EventSystem system)
        {
            var selected = system.currentSelectedGameObject;
            var moveAction = m_MoveAction?.action;
            if (moveAction != null && moveAction.enabled)
            {
                var value = moveAction.ReadValue<Vector2>();
                var direction = DetermineMoveDirection(value.x, value.y, 0.6f);
                var now = Time.unscaledTime;
                if (direction == MoveDirection.None)
                    m_LastMoveDirection = MoveDirection.None;
                else if (direction != m_LastMoveDirection || now >= m_NextMoveTime)
                {
                    m_NextMoveTime = now + (direction != m_LastMoveDirection ? m_MoveRepeatDelay : m_MoveRepeatRate);
                    m_LastMoveDirection = direction;
                    if (selected != null)
                        ExecuteEvents.Execute(selected, GetAxisEventData(value.x, value.y, 0.6f), ExecuteEvents.moveHandler);
                }
            }

            var data = m_SubmitCancelState.eventData ?? (m_SubmitCancelState.eventData = new BaseEventData(system));
            data.Reset();
            if (selected == null)
                return;
            if (Performed(m_CancelAction))
                ExecuteEvents.Execute(selected, data, ExecuteEvents.cancelHandler);
            if (!data.used && Performed(m_SubmitAction))
                ExecuteEvents.Execute(selected, data, ExecuteEvents.submitHandler);
        }

        private void ProcessPointer(EventSystem system)
        {
            var pointAction = m_PointAction?.action;
            if (pointAction == null || !pointAction.enabled)
                return;
            var data = m_PointerData ?? (m_PointerData = new PointerEventData(system) { pointerId = 0, button = PointerEventData.InputButton.Left });
            var position = pointAction.ReadValue<Vector2>();
            data.delta = position - data.position;
            data.position = position;
            system.RaycastAll(data, m_RaycastResultCache);
            data.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
            m_RaycastResultCache.Clear();
            var over = data.pointerCurrentRaycast.gameObject;
            HandlePointerExitAndEnter(data, over);

            var click = m_LeftClickAction?.action;
            if (click == null || !click.enabled)
                return;
            if (click.WasPerformedThisFrame())
            {
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;
                // Clicking elsewhere than the selection deselects it (what is pressed selects itself).
                if (m_DeselectOnBackgroundClick && ExecuteEvents.GetEventHandler<ISelectHandler>(over) != system.currentSelectedGameObject)
                    system.SetSelectedGameObject(null, data);
                var pressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                data.pointerPress = pressed != null ? pressed : clickHandler;
                data.rawPointerPress = over;
                data.pointerClick = clickHandler;
                data.clickTime = Time.unscaledTime;
                data.clickCount = 1;
            }
            if (click.WasReleasedThisFrame())
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
                    ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
                data.pointerClick = null;
            }
        }

        /// <summary>
        /// The pointerId argument is ignored, and the one pointer's state answers for any id. The
        /// package's module instead looks up the pointer with that id.
        /// </summary>
        public override bool IsPointerOverGameObject(int pointerId)
            => m_PointerData != null && m_PointerData.pointerEnter != null;
    }

    public class MultiplayerEventSystem : EventSystem
    {
        [SerializeField] private GameObject m_PlayerRoot;

        /// <summary>
        /// The player root is only stored. Raycasts and selection are not limited to its hierarchy,
        /// unlike the package, where a multiplayer event system's UI input reaches only objects
        /// under its player root.
        /// </summary>
        public GameObject playerRoot
        {
            get => m_PlayerRoot;
            set => m_PlayerRoot = value;
        }

        /// <summary>Each player's event system runs its own input module: it is the current one while it updates.</summary>
        protected override void Update()
        {
            EventSystem originalCurrent = current;
            current = this;
            try { base.Update(); }
            finally { current = originalCurrent; }
        }
    }
}
