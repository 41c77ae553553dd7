// Stand-in for Unity's Input System package (UnityEngine.InputSystem.PlayerInput / PlayerInputManager): not the package; a player holds its actions (a copy of them when another player uses the same) and an InputUser, joins when its component is enabled and leaves when disabled; devices are paired only by the game's or a test's calls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        private static readonly List<PlayerInput> s_AllActivePlayers = new List<PlayerInput>();

        [SerializeField] internal InputActionAsset m_Actions;
        [SerializeField] internal string m_DefaultControlScheme;
        [SerializeField] internal string m_DefaultActionMap;
        [SerializeField] internal UI.InputSystemUIInputModule m_UIInputModule;

        private int m_PlayerIndex = -1;
        private InputUser m_InputUser;
        private InputActionMap m_CurrentActionMap;
        private bool m_InputActive;

        public event Action<InputAction.CallbackContext> onActionTriggered;

        public bool inputIsActive => m_InputActive;

        public int playerIndex => m_PlayerIndex;

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (m_Actions == value)
                    return;
                if (m_Actions != null)
                {
                    m_Actions.actionTriggeredInternal -= OnActionTriggered;
                    m_CurrentActionMap?.Disable();
                }
                m_Actions = value;
                m_CurrentActionMap = null;
                if (m_Actions != null)
                {
                    m_Actions.actionTriggeredInternal += OnActionTriggered;
                    if (m_InputUser.valid)
                        m_InputUser.AssociateActionsWithUser(m_Actions);
                    if (m_InputActive)
                        ActivateInput();
                }
            }
        }

        public string currentControlScheme => m_InputUser.valid ? m_InputUser.controlScheme?.name : null;

        public InputActionMap currentActionMap => m_CurrentActionMap;

        public InputUser user => m_InputUser;

        public UI.InputSystemUIInputModule uiInputModule
        {
            get => m_UIInputModule;
            set => m_UIInputModule = value;
        }

        public ReadOnlyArray<InputDevice> devices => m_InputUser.valid ? m_InputUser.pairedDevices : new ReadOnlyArray<InputDevice>(Array.Empty<InputDevice>());

        /// <summary>The enabled players.</summary>
        public static ReadOnlyArray<PlayerInput> all => new ReadOnlyArray<PlayerInput>(s_AllActivePlayers.ToArray());

        public TDevice GetDevice<TDevice>() where TDevice : InputDevice
        {
            foreach (var device in devices)
                if (device is TDevice typed)
                    return typed;
            return null;
        }

        /// <summary>Enables the current action map (the default one when none is current yet).</summary>
        public void ActivateInput()
        {
            m_InputActive = true;
            if (m_CurrentActionMap == null && m_Actions != null && !string.IsNullOrEmpty(m_DefaultActionMap))
                m_CurrentActionMap = m_Actions.FindActionMap(m_DefaultActionMap);
            m_CurrentActionMap?.Enable();
        }

        public void DeactivateInput()
        {
            m_CurrentActionMap?.Disable();
            m_InputActive = false;
        }

        public static PlayerInput GetPlayerByIndex(int playerIndex)
        {
            foreach (var player in s_AllActivePlayers)
                if (player.m_PlayerIndex == playerIndex)
                    return player;
            return null;
        }

        public static PlayerInput FindFirstPairedToDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            foreach (var player in s_AllActivePlayers)
                foreach (var paired in player.devices)
                    if (paired == device)
                        return player;
            return null;
        }

        internal static int s_PendingIndex = -1;
        internal static InputDevice s_PendingDevice;
        internal static string s_PendingControlScheme;

        private void OnEnable()
        {
            m_PlayerIndex = s_PendingIndex >= 0 ? s_PendingIndex : NextFreeIndex();
            s_AllActivePlayers.Add(this);
            s_AllActivePlayers.Sort((a, b) => a.m_PlayerIndex.CompareTo(b.m_PlayerIndex));

            // As the package does: a player whose actions another player already uses gets a copy of them, and the
            // player's UI input module reads the player's own actions.
            foreach (var other in s_AllActivePlayers)
                if (other != this && m_Actions != null && other.m_Actions == m_Actions)
                    m_Actions = m_Actions.Duplicate();
            if (m_UIInputModule != null && m_Actions != null)
                m_UIInputModule.actionsAsset = m_Actions;

            m_InputUser = InputUser.CreateUserWithoutPairedDevices();
            if (m_Actions != null)
            {
                m_Actions.actionTriggeredInternal -= OnActionTriggered;
                m_Actions.actionTriggeredInternal += OnActionTriggered;
                m_InputUser.AssociateActionsWithUser(m_Actions);
            }
            if (s_PendingDevice != null)
                InputUser.PerformPairingWithDevice(s_PendingDevice, m_InputUser);
            var scheme = s_PendingControlScheme ?? m_DefaultControlScheme;
            if (!string.IsNullOrEmpty(scheme) && m_Actions != null)
                m_InputUser.ActivateControlScheme(scheme);

            ActivateInput();
            PlayerInputManager.instance?.NotifyPlayerJoined(this);
        }

        private void OnDisable()
        {
            DeactivateInput();
            s_AllActivePlayers.Remove(this);
            if (m_Actions != null)
                m_Actions.actionTriggeredInternal -= OnActionTriggered;
            if (m_InputUser.valid)
                m_InputUser.UnpairDevicesAndRemoveUser();
            m_InputUser = default;
            PlayerInputManager.instance?.NotifyPlayerLeft(this);
            m_PlayerIndex = -1;
        }

        private static int NextFreeIndex()
        {
            var index = 0;
            while (GetPlayerByIndex(index) != null)
                ++index;
            return index;
        }

        /// <summary>
        /// Raised for every triggered action of the player's asset; this stub has no notification
        /// behavior, while the package raises this event only when the player's notification
        /// behavior is set to invoke C# events.
        /// </summary>
        private void OnActionTriggered(InputAction.CallbackContext context) => onActionTriggered?.Invoke(context);
    }

    public class PlayerInputManager : MonoBehaviour
    {
        [SerializeField] internal GameObject m_PlayerPrefab;
        [SerializeField] internal int m_MaxPlayerCount = -1;
        [SerializeField] internal bool m_AllowJoining = true;

        private readonly List<PlayerInput> m_Players = new List<PlayerInput>();

        /// <summary>The enabled manager (null while none is enabled).</summary>
        public static PlayerInputManager instance { get; private set; }

        public event Action<PlayerInput> onPlayerJoined;
        public event Action<PlayerInput> onPlayerLeft;

        public int maxPlayerCount => m_MaxPlayerCount;
        public bool joiningEnabled => m_AllowJoining;

        /// <summary>Instantiates the player prefab as the given player, paired with the given device; null when joining is off, the
        /// player count is at its maximum, the index is taken or there is no prefab.</summary>
        public PlayerInput JoinPlayer(int playerIndex = -1, int splitScreenIndex = -1, string controlScheme = null, InputDevice pairWithDevice = null)
        {
            if (!m_AllowJoining || m_PlayerPrefab == null)
                return null;
            if (m_MaxPlayerCount >= 0 && m_Players.Count >= m_MaxPlayerCount)
                return null;
            if (playerIndex >= 0 && PlayerInput.GetPlayerByIndex(playerIndex) != null)
                return null;

            PlayerInput.s_PendingIndex = playerIndex;
            PlayerInput.s_PendingDevice = pairWithDevice;
            PlayerInput.s_PendingControlScheme = controlScheme;
            try
            {
                var instance = Instantiate(m_PlayerPrefab);
                var player = instance.GetComponentInChildren<PlayerInput>();
                if (player == null)
                {
                    Destroy(instance);
                    throw new ArgumentException($"The player prefab must have a PlayerInput component: {m_PlayerPrefab}");
                }
                return player;
            }
            finally
            {
                PlayerInput.s_PendingIndex = -1;
                PlayerInput.s_PendingDevice = null;
                PlayerInput.s_PendingControlScheme = null;
            }
        }

        internal void NotifyPlayerJoined(PlayerInput player)
        {
            if (m_Players.Contains(player))
                return;
            m_Players.Add(player);
            onPlayerJoined?.Invoke(player);
        }

        internal void NotifyPlayerLeft(PlayerInput player)
        {
            if (!m_Players.Remove(player))
                return;
            onPlayerLeft?.Invoke(player);
        }

        private void OnEnable()
        {
            if (instance == null)
                instance = this;
        }

        private void OnDisable()
        {
            if (instance == this)
                instance = null;
        }
    }
}
