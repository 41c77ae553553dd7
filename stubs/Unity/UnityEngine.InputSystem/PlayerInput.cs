// Stand-in for Unity's Input System package (UnityEngine.InputSystem.PlayerInput / PlayerInputManager): not the package; players hold their actions and an InputUser, join and leave as their components are enabled and disabled.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum PlayerNotifications
    {
        SendMessages,
        BroadcastMessages,
        InvokeUnityEvents,
        InvokeCSharpEvents,
    }

    public enum PlayerJoinBehavior
    {
        JoinPlayersWhenButtonIsPressed,
        JoinPlayersWhenJoinActionIsTriggered,
        JoinPlayersManually,
    }

    public class PlayerInput : MonoBehaviour
    {
        public const string DeviceLostMessage = "OnDeviceLost";
        public const string DeviceRegainedMessage = "OnDeviceRegained";
        public const string ControlsChangedMessage = "OnControlsChanged";

        private static readonly List<PlayerInput> s_AllActivePlayers = new List<PlayerInput>();

        [SerializeField] internal InputActionAsset m_Actions;
        [SerializeField] internal PlayerNotifications m_NotificationBehavior;
        [SerializeField] internal string m_DefaultControlScheme;
        [SerializeField] internal string m_DefaultActionMap;
        [SerializeField] internal bool m_NeverAutoSwitchControlSchemes;
        [SerializeField] internal int m_SplitScreenIndex = -1;

        private int m_PlayerIndex = -1;
        private InputUser m_InputUser;
        private InputActionMap m_CurrentActionMap;
        private bool m_InputActive;

        public event Action<InputAction.CallbackContext> onActionTriggered;
        public event Action<PlayerInput> onControlsChanged;

        public bool inputIsActive => m_InputActive;

        [Obsolete("Use inputIsActive instead.")]
        public bool active => inputIsActive;

        public int playerIndex => m_PlayerIndex;

        public int splitScreenIndex => m_SplitScreenIndex;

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
                    if (m_InputActive)
                        m_Actions.Disable();
                }
                m_Actions = value;
                m_CurrentActionMap = null;
                if (m_Actions != null)
                {
                    m_Actions.actionTriggeredInternal += OnActionTriggered;
                    if (m_InputUser.valid)
                        m_InputUser.AssociateActionsWithUser(m_Actions);
                    if (m_InputActive && !string.IsNullOrEmpty(m_DefaultActionMap))
                        SwitchCurrentActionMap(m_DefaultActionMap);
                }
            }
        }

        public string currentControlScheme => m_InputUser.valid ? m_InputUser.controlScheme?.name : null;

        public string defaultControlScheme { get => m_DefaultControlScheme; set => m_DefaultControlScheme = value; }

        public bool neverAutoSwitchControlSchemes { get => m_NeverAutoSwitchControlSchemes; set => m_NeverAutoSwitchControlSchemes = value; }

        public InputActionMap currentActionMap
        {
            get => m_CurrentActionMap;
            set
            {
                m_CurrentActionMap?.Disable();
                m_CurrentActionMap = value;
                if (m_InputActive)
                    m_CurrentActionMap?.Enable();
            }
        }

        public string defaultActionMap { get => m_DefaultActionMap; set => m_DefaultActionMap = value; }

        public PlayerNotifications notificationBehavior { get => m_NotificationBehavior; set => m_NotificationBehavior = value; }

        public InputUser user => m_InputUser;

        public ReadOnlyArray<InputDevice> devices => m_InputUser.valid ? m_InputUser.pairedDevices : new ReadOnlyArray<InputDevice>(Array.Empty<InputDevice>());

        public bool hasMissingRequiredDevices => false;

        public static ReadOnlyArray<PlayerInput> all => new ReadOnlyArray<PlayerInput>(s_AllActivePlayers.ToArray());

        public static bool isSinglePlayer => s_AllActivePlayers.Count <= 1;

        public TDevice GetDevice<TDevice>() where TDevice : InputDevice
        {
            foreach (var device in devices)
                if (device is TDevice typed)
                    return typed;
            return null;
        }

        public void ActivateInput()
        {
            m_InputActive = true;
            if (m_CurrentActionMap == null && m_Actions != null && !string.IsNullOrEmpty(m_DefaultActionMap))
                SwitchCurrentActionMap(m_DefaultActionMap);
            else
                m_CurrentActionMap?.Enable();
        }

        public void DeactivateInput()
        {
            m_CurrentActionMap?.Disable();
            m_InputActive = false;
        }

        [Obsolete("Use DeactivateInput instead.")]
        public void PassivateInput() => DeactivateInput();

        public bool SwitchCurrentControlScheme(params InputDevice[] devices)
        {
            if (devices == null) throw new ArgumentNullException(nameof(devices));
            if (m_Actions == null)
                return false;
            foreach (var scheme in m_Actions.controlSchemes)
            {
                var all = devices.Length > 0;
                foreach (var device in devices)
                    all &= scheme.SupportsDevice(device);
                if (all)
                {
                    SwitchCurrentControlScheme(scheme.name, devices);
                    return true;
                }
            }
            return false;
        }

        public void SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            if (string.IsNullOrEmpty(controlScheme)) throw new ArgumentNullException(nameof(controlScheme));
            if (!m_InputUser.valid)
                return;
            m_InputUser.UnpairDevices();
            foreach (var device in devices ?? Array.Empty<InputDevice>())
                InputUser.PerformPairingWithDevice(device, m_InputUser);
            m_InputUser.ActivateControlScheme(controlScheme);
            onControlsChanged?.Invoke(this);
        }

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            if (m_Actions == null)
                throw new InvalidOperationException($"Cannot switch to actions '{mapNameOrId}'; input is not enabled on '{this}'");
            var map = m_Actions.FindActionMap(mapNameOrId);
            if (map == null)
                throw new ArgumentException($"Cannot find action map '{mapNameOrId}' in actions '{m_Actions}'", nameof(mapNameOrId));
            currentActionMap = map;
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

        public static PlayerInput Instantiate(GameObject prefab, int playerIndex = -1, string controlScheme = null,
            int splitScreenIndex = -1, InputDevice pairWithDevice = null)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            s_PendingIndex = playerIndex;
            s_PendingDevice = pairWithDevice;
            s_PendingControlScheme = controlScheme;
            try
            {
                var instance = Object.Instantiate(prefab);
                var player = instance.GetComponentInChildren<PlayerInput>();
                if (player == null)
                {
                    Object.Destroy(instance);
                    throw new ArgumentException($"The GameObject given to PlayerInput.Instantiate must have a PlayerInput component: {prefab}", nameof(prefab));
                }
                player.m_SplitScreenIndex = splitScreenIndex;
                return player;
            }
            finally
            {
                s_PendingIndex = -1;
                s_PendingDevice = null;
                s_PendingControlScheme = null;
            }
        }

        private static int s_PendingIndex = -1;
        private static InputDevice s_PendingDevice;
        private static string s_PendingControlScheme;

        private void OnEnable()
        {
            m_PlayerIndex = s_PendingIndex >= 0 ? s_PendingIndex : NextFreeIndex();
            s_AllActivePlayers.Add(this);
            s_AllActivePlayers.Sort((a, b) => a.m_PlayerIndex.CompareTo(b.m_PlayerIndex));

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
            if (!string.IsNullOrEmpty(scheme) && m_Actions != null && m_Actions.FindControlSchemeIndex(scheme) >= 0)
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

        private void OnActionTriggered(InputAction.CallbackContext context) => onActionTriggered?.Invoke(context);
    }

    public class PlayerInputManager : MonoBehaviour
    {
        [SerializeField] internal GameObject m_PlayerPrefab;
        [SerializeField] internal int m_MaxPlayerCount = -1;
        [SerializeField] internal bool m_AllowJoining = true;
        [SerializeField] internal PlayerJoinBehavior m_JoinBehavior;
        [SerializeField] internal PlayerNotifications m_NotificationBehavior;
        [SerializeField] internal bool m_SplitScreen;

        private readonly List<PlayerInput> m_Players = new List<PlayerInput>();

        public static PlayerInputManager instance { get; private set; }

        public event Action<PlayerInput> onPlayerJoined;
        public event Action<PlayerInput> onPlayerLeft;

        public GameObject playerPrefab { get => m_PlayerPrefab; set => m_PlayerPrefab = value; }
        public int maxPlayerCount => m_MaxPlayerCount;
        public int playerCount => m_Players.Count;
        public bool joiningEnabled => m_AllowJoining;
        public PlayerJoinBehavior joinBehavior { get => m_JoinBehavior; set => m_JoinBehavior = value; }
        public PlayerNotifications notificationBehavior { get => m_NotificationBehavior; set => m_NotificationBehavior = value; }
        public bool splitScreen { get => m_SplitScreen; set => m_SplitScreen = value; }

        public void EnableJoining() => m_AllowJoining = true;
        public void DisableJoining() => m_AllowJoining = false;

        public PlayerInput JoinPlayer(int playerIndex = -1, int splitScreenIndex = -1, string controlScheme = null, InputDevice pairWithDevice = null)
        {
            if (!CheckIfPlayerCanJoin(playerIndex) || m_PlayerPrefab == null)
                return null;
            return PlayerInput.Instantiate(m_PlayerPrefab, playerIndex, controlScheme, splitScreenIndex, pairWithDevice);
        }

        public PlayerInput JoinPlayer(int playerIndex, int splitScreenIndex, string controlScheme, params InputDevice[] pairWithDevices)
            => JoinPlayer(playerIndex, splitScreenIndex, controlScheme, pairWithDevices != null && pairWithDevices.Length > 0 ? pairWithDevices[0] : null);

        private bool CheckIfPlayerCanJoin(int playerIndex)
        {
            if (!m_AllowJoining)
                return false;
            if (m_MaxPlayerCount >= 0 && m_Players.Count >= m_MaxPlayerCount)
                return false;
            if (playerIndex >= 0 && PlayerInput.GetPlayerByIndex(playerIndex) != null)
                return false;
            return true;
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
