// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Users.InputUser): not the package; users and their paired devices kept in a plain list, no platform accounts.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Users
{
    public enum InputUserChange
    {
        Added,
        Removed,
        DevicePaired,
        DeviceUnpaired,
        DeviceLost,
        DeviceRegained,
        AccountChanged,
        AccountNameChanged,
        AccountSelectionInProgress,
        AccountSelectionCanceled,
        AccountSelectionComplete,
        ControlSchemeChanged,
        ControlsChanged,
    }

    [Flags]
    public enum InputUserPairingOptions
    {
        None = 0,
        ForcePlatformUserAccountSelection = 1 << 0,
        ForceNoPlatformUserAccountSelection = 1 << 1,
        UnpairCurrentDevicesFromUser = 1 << 3,
    }

    public struct InputUserAccountHandle : IEquatable<InputUserAccountHandle>
    {
        public string apiName { get; }
        public ulong handle { get; }

        public InputUserAccountHandle(string apiName, ulong handle)
        {
            this.apiName = apiName;
            this.handle = handle;
        }

        public bool Equals(InputUserAccountHandle other) => apiName == other.apiName && handle == other.handle;
        public override bool Equals(object obj) => obj is InputUserAccountHandle other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(apiName, handle);
        public static bool operator ==(InputUserAccountHandle left, InputUserAccountHandle right) => left.Equals(right);
        public static bool operator !=(InputUserAccountHandle left, InputUserAccountHandle right) => !left.Equals(right);
    }

    public struct InputUser : IEquatable<InputUser>
    {
        public const uint InvalidId = 0;

        private sealed class UserData
        {
            public uint id;
            public readonly List<InputDevice> devices = new List<InputDevice>();
            public IInputActionCollection actions;
            public InputControlScheme? controlScheme;
        }

        private static readonly List<UserData> s_Users = new List<UserData>();
        private static uint s_NextId = 1;
        private static int s_ListenForUnpaired;

        private readonly uint m_Id;

        private InputUser(uint id)
        {
            m_Id = id;
        }

        private UserData data
        {
            get
            {
                foreach (var user in s_Users)
                    if (user.id == m_Id)
                        return user;
                return null;
            }
        }

        public bool valid => m_Id != InvalidId && data != null;
        public uint id => m_Id;
        public int index
        {
            get
            {
                for (var i = 0; i < s_Users.Count; ++i)
                    if (s_Users[i].id == m_Id)
                        return i;
                return -1;
            }
        }
        public InputUserAccountHandle? platformUserAccountHandle => null;
        public string platformUserAccountName => null;
        public string platformUserAccountId => null;

        public ReadOnlyArray<InputDevice> pairedDevices
            => new ReadOnlyArray<InputDevice>(data?.devices.ToArray() ?? Array.Empty<InputDevice>());

        public ReadOnlyArray<InputDevice> lostDevices => new ReadOnlyArray<InputDevice>(Array.Empty<InputDevice>());

        public IInputActionCollection actions => data?.actions;

        public InputControlScheme? controlScheme => data?.controlScheme;

        public static ReadOnlyArray<InputUser> all
        {
            get
            {
                var users = new InputUser[s_Users.Count];
                for (var i = 0; i < users.Length; ++i)
                    users[i] = new InputUser(s_Users[i].id);
                return new ReadOnlyArray<InputUser>(users);
            }
        }

        public static event Action<InputUser, InputUserChange, InputDevice> onChange;

        public static int listenForUnpairedDeviceActivity
        {
            get => s_ListenForUnpaired;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                s_ListenForUnpaired = value;
            }
        }

        public void AssociateActionsWithUser(IInputActionCollection actions)
        {
            var d = data ?? throw new InvalidOperationException("User is not valid");
            d.actions = actions;
            if (actions != null)
                actions.devices = pairedDevices;
            onChange?.Invoke(this, InputUserChange.ControlsChanged, null);
        }

        public ControlSchemeChangeSyntax ActivateControlScheme(string schemeName)
        {
            var d = data ?? throw new InvalidOperationException("User is not valid");
            if (string.IsNullOrEmpty(schemeName))
            {
                d.controlScheme = null;
            }
            else
            {
                InputControlScheme? found = null;
                if (d.actions != null)
                    foreach (var scheme in d.actions.controlSchemes)
                        if (string.Equals(scheme.name, schemeName, StringComparison.OrdinalIgnoreCase))
                            found = scheme;
                d.controlScheme = found ?? throw new ArgumentException($"Cannot find control scheme '{schemeName}' in actions '{d.actions}'", nameof(schemeName));
            }
            onChange?.Invoke(this, InputUserChange.ControlSchemeChanged, null);
            return new ControlSchemeChangeSyntax(m_Id);
        }

        public ControlSchemeChangeSyntax ActivateControlScheme(InputControlScheme scheme)
        {
            var d = data ?? throw new InvalidOperationException("User is not valid");
            d.controlScheme = scheme;
            if (d.actions != null)
                d.actions.bindingMask = InputBinding.MaskByGroup(scheme.bindingGroup);
            onChange?.Invoke(this, InputUserChange.ControlSchemeChanged, null);
            return new ControlSchemeChangeSyntax(m_Id);
        }

        public void UnpairDevice(InputDevice device)
        {
            var d = data;
            if (d == null || !d.devices.Remove(device))
                return;
            if (d.actions != null)
                d.actions.devices = pairedDevices;
            onChange?.Invoke(this, InputUserChange.DeviceUnpaired, device);
        }

        public void UnpairDevices()
        {
            var d = data;
            if (d == null)
                return;
            foreach (var device in d.devices.ToArray())
                UnpairDevice(device);
        }

        public void UnpairDevicesAndRemoveUser()
        {
            UnpairDevices();
            var d = data;
            if (d == null)
                return;
            s_Users.Remove(d);
            onChange?.Invoke(this, InputUserChange.Removed, null);
        }

        public static InputUser CreateUserWithoutPairedDevices()
        {
            var d = new UserData { id = s_NextId++ };
            s_Users.Add(d);
            var user = new InputUser(d.id);
            onChange?.Invoke(user, InputUserChange.Added, null);
            return user;
        }

        /// <summary>Pairs the device with the user (a new user when the given one is not valid).</summary>
        public static InputUser PerformPairingWithDevice(InputDevice device, InputUser user = default,
            InputUserPairingOptions options = InputUserPairingOptions.None)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!user.valid)
                user = CreateUserWithoutPairedDevices();
            var d = user.data;
            if ((options & InputUserPairingOptions.UnpairCurrentDevicesFromUser) != 0)
                user.UnpairDevices();
            if (!d.devices.Contains(device))
            {
                d.devices.Add(device);
                if (d.actions != null)
                    d.actions.devices = user.pairedDevices;
                onChange?.Invoke(user, InputUserChange.DevicePaired, device);
            }
            return user;
        }

        public static InputUser? FindUserPairedToDevice(InputDevice device)
        {
            foreach (var d in s_Users)
                if (d.devices.Contains(device))
                    return new InputUser(d.id);
            return null;
        }

        public static InputControlList<InputDevice> GetUnpairedInputDevices()
        {
            var list = new InputControlList<InputDevice>();
            foreach (var device in InputSystem.devices)
                if (FindUserPairedToDevice(device) == null)
                    list.Add(device);
            return list;
        }

        public bool Equals(InputUser other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is InputUser other && Equals(other);
        public override int GetHashCode() => (int)m_Id;
        public static bool operator ==(InputUser left, InputUser right) => left.m_Id == right.m_Id;
        public static bool operator !=(InputUser left, InputUser right) => left.m_Id != right.m_Id;
        public override string ToString() => valid ? $"User #{index}" : "<Invalid>";

        public struct ControlSchemeChangeSyntax
        {
            private readonly uint m_UserId;
            internal ControlSchemeChangeSyntax(uint userId) { m_UserId = userId; }
            public ControlSchemeChangeSyntax AndPairRemainingDevices() => this;
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>A list of controls (the package's pooled list; a plain list here).</summary>
    public struct InputControlList<TControl> : IList<TControl>, IReadOnlyList<TControl>, IDisposable
        where TControl : InputControl
    {
        private List<TControl> m_List;

        private List<TControl> List => m_List ??= new List<TControl>();

        public int Count => m_List?.Count ?? 0;
        public int Capacity { get => List.Capacity; set => List.Capacity = value; }
        public bool IsReadOnly => false;

        public TControl this[int index] { get => List[index]; set => List[index] = value; }

        public void Add(TControl item) => List.Add(item);
        public void Clear() => m_List?.Clear();
        public bool Contains(TControl item) => m_List != null && m_List.Contains(item);
        public void CopyTo(TControl[] array, int arrayIndex) => List.CopyTo(array, arrayIndex);
        public int IndexOf(TControl item) => m_List?.IndexOf(item) ?? -1;
        public void Insert(int index, TControl item) => List.Insert(index, item);
        public bool Remove(TControl item) => m_List != null && m_List.Remove(item);
        public void RemoveAt(int index) => List.RemoveAt(index);
        public TControl[] ToArray() => m_List?.ToArray() ?? Array.Empty<TControl>();
        public void Dispose() => m_List = null;

        public IEnumerator<TControl> GetEnumerator() => List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
