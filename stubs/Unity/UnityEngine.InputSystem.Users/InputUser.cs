// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Users.InputUser): not the package; users and the devices paired with them are kept in a plain list; there are no platform accounts.
using System;
using System.Collections.Generic;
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

    public struct InputUser : IEquatable<InputUser>
    {
        private sealed class UserData
        {
            public uint id;
            public readonly List<InputDevice> devices = new List<InputDevice>();
            public IInputActionCollection actions;
            public InputControlScheme? controlScheme;
        }

        private static readonly List<UserData> s_Users = new List<UserData>();
        private static uint s_NextId = 1;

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

        public bool valid => m_Id != 0 && data != null;

        public ReadOnlyArray<InputDevice> pairedDevices
            => new ReadOnlyArray<InputDevice>(data?.devices.ToArray() ?? Array.Empty<InputDevice>());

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

        internal static InputUser CreateUserWithoutPairedDevices()
        {
            var d = new UserData { id = s_NextId++ };
            s_Users.Add(d);
            var user = new InputUser(d.id);
            onChange?.Invoke(user, InputUserChange.Added, null);
            return user;
        }

        /// <summary>Ties the actions to the user: they then listen only to the user's paired devices.</summary>
        internal void AssociateActionsWithUser(IInputActionCollection actions)
        {
            var d = data ?? throw new InvalidOperationException("User is not valid");
            d.actions = actions;
            if (actions != null)
                actions.devices = pairedDevices;
            onChange?.Invoke(this, InputUserChange.ControlsChanged, null);
        }

        public void ActivateControlScheme(InputControlScheme scheme)
        {
            var d = data ?? throw new InvalidOperationException("User is not valid");
            // The scheme is only recorded and announced. The associated actions get no binding
            // mask, so bindings of other schemes stay live, unlike the package, which restricts
            // the user's actions to the scheme's bindings.
            d.controlScheme = scheme;
            onChange?.Invoke(this, InputUserChange.ControlSchemeChanged, null);
        }

        internal void ActivateControlScheme(string schemeName)
        {
            var d = data ?? throw new InvalidOperationException("User is not valid");
            InputControlScheme? found = null;
            if (d.actions != null)
                foreach (var scheme in d.actions.controlSchemes)
                    if (string.Equals(scheme.name, schemeName, StringComparison.OrdinalIgnoreCase))
                        found = scheme;
            if (found != null)
                ActivateControlScheme(found.Value);
        }

        public void UnpairDevices()
        {
            var d = data;
            if (d == null)
                return;
            foreach (var device in d.devices.ToArray())
            {
                d.devices.Remove(device);
                if (d.actions != null)
                    d.actions.devices = pairedDevices;
                onChange?.Invoke(this, InputUserChange.DeviceUnpaired, device);
            }
        }

        internal void UnpairDevicesAndRemoveUser()
        {
            UnpairDevices();
            var d = data;
            if (d == null)
                return;
            s_Users.Remove(d);
            onChange?.Invoke(this, InputUserChange.Removed, null);
        }

        /// <summary>Pairs the device with the user (a new user when the given one is not valid); raises onChange(DevicePaired).</summary>
        public static InputUser PerformPairingWithDevice(InputDevice device, InputUser user = default,
            InputUserPairingOptions options = InputUserPairingOptions.None)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!user.valid)
                user = CreateUserWithoutPairedDevices();
            // Only UnpairCurrentDevicesFromUser is acted on. The platform account selection
            // options are ignored here, whereas the package may start a platform account selection
            // when pairing.
            if ((options & InputUserPairingOptions.UnpairCurrentDevicesFromUser) != 0)
                user.UnpairDevices();
            var d = user.data;
            if (!d.devices.Contains(device))
            {
                d.devices.Add(device);
                if (d.actions != null)
                    d.actions.devices = user.pairedDevices;
                onChange?.Invoke(user, InputUserChange.DevicePaired, device);
            }
            return user;
        }

        public static InputControlList<InputDevice> GetUnpairedInputDevices()
        {
            var list = new InputControlList<InputDevice>();
            foreach (var device in InputSystem.devices)
            {
                var paired = false;
                foreach (var d in s_Users)
                    paired |= d.devices.Contains(device);
                if (!paired)
                    list.Add(device);
            }
            return list;
        }

        public bool Equals(InputUser other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is InputUser other && Equals(other);
        public override int GetHashCode() => (int)m_Id;
        public static bool operator ==(InputUser left, InputUser right) => left.m_Id == right.m_Id;
        public static bool operator !=(InputUser left, InputUser right) => left.m_Id != right.m_Id;
        public override string ToString() => valid ? $"User #{m_Id}" : "<Invalid>";
    }
}
