// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputActionAsset / InputActionReference): not the package; an asset holds action maps and control schemes, read from and written to the .inputactions JSON form, and is copied as Instantiate copies it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {
        internal readonly List<InputActionMap> m_ActionMaps = new List<InputActionMap>();
        internal readonly List<InputControlScheme> m_ControlSchemes = new List<InputControlScheme>();
        private ReadOnlyArray<InputDevice>? m_Devices;

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(m_ActionMaps.ToArray());

        public ReadOnlyArray<InputControlScheme> controlSchemes => new ReadOnlyArray<InputControlScheme>(m_ControlSchemes.ToArray());

        public bool enabled
        {
            get
            {
                foreach (var map in m_ActionMaps)
                    if (map.enabled)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// In this stub bindingMask is a plain auto-property that only stores the mask, whereas in
        /// the package setting it re-resolves which bindings of the asset's actions are in use.
        /// </summary>
        public InputBinding? bindingMask { get; set; }

        public ReadOnlyArray<InputDevice>? devices
        {
            get => m_Devices;
            set
            {
                m_Devices = value;
                // As the package does when the bound controls change: an action in progress whose control is no
                // longer bound is cancelled (a key held while its device is unpaired is not left pressed).
                foreach (var map in m_ActionMaps)
                    foreach (var action in map)
                        if (action.m_ActiveControl != null && action.controls.IndexOf(c => c == action.m_ActiveControl) < 0)
                            action.Reset();
            }
        }

        public IEnumerable<InputBinding> bindings
        {
            get
            {
                foreach (var map in m_ActionMaps)
                    foreach (var binding in map.bindings)
                        yield return binding;
            }
        }

        internal event Action<InputAction.CallbackContext> actionTriggeredInternal;

        internal void RaiseActionTriggered(InputAction.CallbackContext context) => actionTriggeredInternal?.Invoke(context);

        internal void AddActionMapInternal(InputActionMap map)
        {
            map.m_Asset = this;
            m_ActionMaps.Add(map);
        }

        public InputAction this[string actionNameOrId]
        {
            get
            {
                var action = FindAction(actionNameOrId);
                if (action == null)
                    throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}' in '{this}'");
                return action;
            }
        }

        /// <summary>Finds an action by name, "map/action" or id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null)
                throw new ArgumentNullException(nameof(actionNameOrId));
            var slash = actionNameOrId.IndexOf('/');
            if (slash > 0)
            {
                var map = FindActionMap(actionNameOrId.Substring(0, slash));
                var action = map?.FindAction(actionNameOrId.Substring(slash + 1));
                if (action != null)
                    return action;
            }
            else
            {
                foreach (var map in m_ActionMaps)
                {
                    var action = map.FindAction(actionNameOrId);
                    if (action != null)
                        return action;
                }
            }
            if (throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return null;
        }

        public InputAction FindAction(Guid guid)
        {
            foreach (var map in m_ActionMaps)
            {
                var action = map.FindAction(guid);
                if (action != null)
                    return action;
            }
            return null;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            if (nameOrId == null)
                throw new ArgumentNullException(nameof(nameOrId));
            var idString = nameOrId.StartsWith("{") && nameOrId.EndsWith("}") ? nameOrId.Substring(1, nameOrId.Length - 2) : nameOrId;
            var isId = Guid.TryParse(idString, out var guid);
            foreach (var map in m_ActionMaps)
            {
                if (string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase))
                    return map;
                if (isId && map.id == guid)
                    return map;
            }
            if (throwIfNotFound)
                throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this}'", nameof(nameOrId));
            return null;
        }

        public int FindBinding(InputBinding mask, out InputAction action)
        {
            foreach (var map in m_ActionMaps)
            {
                var index = map.FindBinding(mask, out action);
                if (index >= 0)
                    return index;
            }
            action = null;
            return -1;
        }


        public bool Contains(InputAction action) => action?.actionMap?.asset == this;

        public void Enable()
        {
            foreach (var map in m_ActionMaps)
                map.Enable();
        }

        public void Disable()
        {
            foreach (var map in m_ActionMaps)
                map.Disable();
        }

        public IEnumerator<InputAction> GetEnumerator()
        {
            foreach (var map in m_ActionMaps)
                foreach (var action in map.m_Actions)
                    yield return action;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>A copy of the asset, as Instantiate makes one: its maps, actions, bindings (with their overrides) and control schemes.</summary>
        internal InputActionAsset Duplicate()
        {
            var copy = CreateInstance<InputActionAsset>();
            copy.name = name + "(Clone)";
            foreach (var map in m_ActionMaps)
            {
                var mapCopy = new InputActionMap(map.m_Name) { m_Id = map.m_Id };
                foreach (var action in map)
                {
                    var actionCopy = new InputAction(action.m_Name, action.m_Type, null, action.m_Interactions, action.m_Processors) { m_Id = action.m_Id };
                    actionCopy.m_Bindings.AddRange(action.m_Bindings);
                    mapCopy.AddActionInternal(actionCopy);
                }
                copy.AddActionMapInternal(mapCopy);
            }
            copy.m_ControlSchemes.AddRange(m_ControlSchemes);
            return copy;
        }

        /// <summary>Reads an asset from the .inputactions JSON form (maps, actions, bindings, control schemes).</summary>
        public static InputActionAsset FromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }

        public void LoadFromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            m_ActionMaps.Clear();
            m_ControlSchemes.Clear();
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = document.RootElement;
            var assetName = Str(root, "name");
            if (assetName != null)
                name = assetName;
            if (root.TryGetProperty("maps", out var maps))
            {
                foreach (var mapJson in maps.EnumerateArray())
                {
                    var map = new InputActionMap(Str(mapJson, "name"));
                    if (Guid.TryParse(Str(mapJson, "id"), out var mapId))
                        map.m_Id = mapId;
                    if (mapJson.TryGetProperty("actions", out var actions))
                    {
                        foreach (var actionJson in actions.EnumerateArray())
                        {
                            var typeString = Str(actionJson, "type");
                            var type = InputActionType.Value;
                            if (typeString != null)
                                Enum.TryParse(typeString, true, out type);
                            var action = new InputAction(Str(actionJson, "name"), type, null, Str(actionJson, "interactions"),
                                Str(actionJson, "processors"));
                            if (Guid.TryParse(Str(actionJson, "id"), out var actionId))
                                action.m_Id = actionId;
                            map.AddActionInternal(action);
                        }
                    }
                    if (mapJson.TryGetProperty("bindings", out var bindings))
                    {
                        foreach (var bindingJson in bindings.EnumerateArray())
                        {
                            var binding = new InputBinding(Str(bindingJson, "path"), Str(bindingJson, "action"), Str(bindingJson, "groups"),
                                Str(bindingJson, "processors"), Str(bindingJson, "interactions"), Str(bindingJson, "name"))
                            {
                                m_Id = Str(bindingJson, "id"),
                                m_IsComposite = Bool(bindingJson, "isComposite"),
                                m_IsPartOfComposite = Bool(bindingJson, "isPartOfComposite"),
                            };
                            // A binding whose action name matches no action of the map is dropped
                            // here, whereas the package keeps such a binding in the map's bindings
                            // under its action name.
                            var action = binding.m_Action != null ? map.FindAction(binding.m_Action) : null;
                            if (action != null)
                            {
                                binding.m_Action = action.name;
                                action.m_Bindings.Add(binding);
                            }
                        }
                    }
                    AddActionMapInternal(map);
                }
            }
            if (root.TryGetProperty("controlSchemes", out var schemes))
            {
                foreach (var schemeJson in schemes.EnumerateArray())
                {
                    var requirements = new List<InputControlScheme.DeviceRequirement>();
                    // Each device entry keeps only its devicePath; the isOptional and isOR flags
                    // that the package reads from the same entries are ignored, so every
                    // requirement counts alike, and the scheme's bindingGroup is not read at all.
                    if (schemeJson.TryGetProperty("devices", out var devicesJson))
                        foreach (var deviceJson in devicesJson.EnumerateArray())
                            requirements.Add(new InputControlScheme.DeviceRequirement { controlPath = Str(deviceJson, "devicePath") });
                    m_ControlSchemes.Add(new InputControlScheme(Str(schemeJson, "name"), requirements));
                }
            }
        }

        internal static string Str(JsonElement element, string property)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var s = value.GetString();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            return null;
        }

        private static bool Bool(JsonElement element, string property)
            => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

        public override string ToString() => name ?? "<Unnamed Action Asset>";
    }

    public class InputActionReference : ScriptableObject
    {
        private InputAction m_Action;

        public InputActionAsset asset => m_Action?.actionMap?.asset;

        public InputAction action => m_Action;

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.m_Action = action;
            return reference;
        }

        public static implicit operator InputAction(InputActionReference reference) => reference?.action;

        public InputAction ToInputAction() => action;

        public override string ToString() => m_Action != null ? m_Action.ToString() : base.ToString();
    }

    [Serializable]
    public struct InputControlScheme : IEquatable<InputControlScheme>
    {
        private readonly string m_Name;
        private readonly DeviceRequirement[] m_DeviceRequirements;

        internal InputControlScheme(string name, IEnumerable<DeviceRequirement> devices)
        {
            m_Name = name;
            m_DeviceRequirements = devices == null ? Array.Empty<DeviceRequirement>() : new List<DeviceRequirement>(devices).ToArray();
        }

        public string name => m_Name;

        /// <summary>True when one of the scheme's device paths (e.g. "&lt;Gamepad&gt;") names the device.</summary>
        internal bool SupportsDevice(InputDevice device)
        {
            if (device == null || m_DeviceRequirements == null)
                return false;
            foreach (var requirement in m_DeviceRequirements)
                if (InputControlPath.TryFindControl(device, requirement.controlPath) != null)
                    return true;
            return false;
        }

        public static InputControlScheme? FindControlSchemeForDevice<TSchemes>(InputDevice device, TSchemes schemes)
            where TSchemes : IEnumerable<InputControlScheme>
        {
            if (schemes == null) throw new ArgumentNullException(nameof(schemes));
            if (device == null) throw new ArgumentNullException(nameof(device));
            foreach (var scheme in schemes)
                if (scheme.SupportsDevice(device))
                    return scheme;
            return null;
        }

        public bool Equals(InputControlScheme other) => string.Equals(m_Name, other.m_Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is InputControlScheme other && Equals(other);
        public override int GetHashCode() => m_Name?.ToLowerInvariant().GetHashCode() ?? 0;
        public static bool operator ==(InputControlScheme left, InputControlScheme right) => left.Equals(right);
        public static bool operator !=(InputControlScheme left, InputControlScheme right) => !left.Equals(right);
        public override string ToString() => m_Name;

        internal struct DeviceRequirement
        {
            public string controlPath;
        }
    }
}
