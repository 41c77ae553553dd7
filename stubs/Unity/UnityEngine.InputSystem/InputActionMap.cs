// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputActionMap, IInputActionCollection): not the package; a named set of actions, found by name or id, enabled and disabled together.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public interface IInputActionCollection : IEnumerable<InputAction>
    {
        InputBinding? bindingMask { get; set; }
        ReadOnlyArray<InputDevice>? devices { get; set; }
        ReadOnlyArray<InputControlScheme> controlSchemes { get; }
        bool Contains(InputAction action);
        void Enable();
        void Disable();
    }

    public interface IInputActionCollection2 : IInputActionCollection
    {
        IEnumerable<InputBinding> bindings { get; }
        InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false);
        int FindBinding(InputBinding mask, out InputAction action);
    }

    [Serializable]
    public sealed class InputActionMap : IInputActionCollection2, IDisposable
    {
        internal string m_Name;
        internal Guid m_Id = Guid.NewGuid();
        internal InputActionAsset m_Asset;
        internal readonly List<InputAction> m_Actions = new List<InputAction>();
        private ReadOnlyArray<InputDevice>? m_Devices;

        public InputActionMap() { }

        /// <summary>
        /// The package's constructor throws for a null or empty name, while this stub accepts any
        /// name, null included, which is what LoadFromJson passes when a map's "name" is missing or
        /// empty.
        /// </summary>
        public InputActionMap(string name)
        {
            m_Name = name;
        }

        public string name => m_Name;
        public InputActionAsset asset => m_Asset;
        public Guid id => m_Id;
        public bool enabled
        {
            get
            {
                foreach (var action in m_Actions)
                    if (action.enabled)
                        return true;
                return false;
            }
        }

        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(m_Actions.ToArray());

        public ReadOnlyArray<InputBinding> bindings
        {
            get
            {
                var list = new List<InputBinding>();
                foreach (var action in m_Actions)
                    list.AddRange(action.m_Bindings);
                return new ReadOnlyArray<InputBinding>(list.ToArray());
            }
        }

        IEnumerable<InputBinding> IInputActionCollection2.bindings => bindings;

        public ReadOnlyArray<InputControlScheme> controlSchemes =>
            m_Asset != null ? m_Asset.controlSchemes : new ReadOnlyArray<InputControlScheme>(Array.Empty<InputControlScheme>());

        /// <summary>
        /// Only stored in this stub; in the package, setting a map's bindingMask re-resolves its
        /// bindings.
        /// </summary>
        public InputBinding? bindingMask { get; set; }

        public ReadOnlyArray<InputDevice>? devices
        {
            get => m_Devices ?? m_Asset?.devices;
            // The setter only stores the list: bindings are not re-resolved, and unlike the
            // asset's setter it does not reset actions whose active control is no longer bound.
            set => m_Devices = value;
        }

        internal void RaiseActionTriggered(InputAction.CallbackContext context) => m_Asset?.RaiseActionTriggered(context);

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null)
                throw new ArgumentNullException(nameof(actionNameOrId));
            var idString = actionNameOrId.StartsWith("{") && actionNameOrId.EndsWith("}")
                ? actionNameOrId.Substring(1, actionNameOrId.Length - 2)
                : actionNameOrId;
            var isId = Guid.TryParse(idString, out var guid);
            foreach (var action in m_Actions)
            {
                if (string.Equals(action.m_Name, actionNameOrId, StringComparison.OrdinalIgnoreCase))
                    return action;
                if (isId && action.m_Id == guid)
                    return action;
            }
            if (throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return null;
        }

        internal InputAction FindAction(Guid id)
        {
            foreach (var action in m_Actions)
                if (action.m_Id == id)
                    return action;
            return null;
        }

        public int FindBinding(InputBinding mask, out InputAction action)
        {
            var index = 0;
            foreach (var a in m_Actions)
            {
                foreach (var binding in a.m_Bindings)
                {
                    if (mask.Matches(binding))
                    {
                        action = a;
                        return index;
                    }
                    ++index;
                }
            }
            action = null;
            return -1;
        }

        public bool Contains(InputAction action) => action != null && action.m_ActionMap == this;

        public void Enable()
        {
            foreach (var action in m_Actions)
                action.Enable();
            InputSystem.NotifyActionChange(this, InputActionChange.ActionMapEnabled);
        }

        public void Disable()
        {
            foreach (var action in m_Actions)
                action.Disable();
            InputSystem.NotifyActionChange(this, InputActionChange.ActionMapDisabled);
        }

        internal void AddActionInternal(InputAction action)
        {
            action.m_ActionMap = this;
            for (var i = 0; i < action.m_Bindings.Count; ++i)
            {
                var binding = action.m_Bindings[i];
                binding.m_Action = action.m_Name;
                action.m_Bindings[i] = binding;
            }
            m_Actions.Add(action);
        }

        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => Disable();

        public override string ToString() => m_Asset != null ? $"{m_Asset.name}:{m_Name}" : m_Name ?? "<Unnamed Action Map>";
    }
}
