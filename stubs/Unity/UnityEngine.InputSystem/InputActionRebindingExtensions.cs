// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputActionRebindingExtensions): not the package; binding overrides are applied, removed, saved and loaded for real; an interactive rebind waits for input that no device sends, until it is cancelled (or a test completes it).
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, out string deviceLayoutName, out string controlPath,
            InputBinding.DisplayStringOptions options = default)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var bindings = action.m_Bindings;
            if (bindingIndex < 0 || bindingIndex >= bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            var binding = bindings[bindingIndex];
            if (binding.m_IsComposite)
            {
                deviceLayoutName = null;
                controlPath = null;
                var parts = new List<string>();
                for (var i = bindingIndex + 1; i < bindings.Count && bindings[i].m_IsPartOfComposite; ++i)
                    parts.Add(bindings[i].ToDisplayString(options));
                return string.Join("/", parts);
            }
            return binding.ToDisplayString(out deviceLayoutName, out controlPath, options);
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (path == null) throw new ArgumentException("Binding path cannot be null", nameof(path));
            SetOverride(action, bindingIndex, path, null, null);
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            SetOverride(action, bindingIndex, null, null, null);
        }

        private static void SetOverride(InputAction action, int index, string path, string interactions, string processors)
        {
            if (index < 0 || index >= action.m_Bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            var binding = action.m_Bindings[index];
            // Only the three override fields of the stored binding are written. Unity also tells
            // the action map that a binding changed so that its controls get resolved again;
            // nothing like that happens here.
            binding.m_OverridePath = path;
            binding.m_OverrideInteractions = interactions;
            binding.m_OverrideProcessors = processors;
            action.m_Bindings[index] = binding;
        }

        /// <summary>Writes the overridden bindings as {"bindings":[{"action":"Map/Action","id":...,"path":...,"interactions":...,"processors":...}]}.</summary>
        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            var list = new List<Dictionary<string, string>>();
            foreach (var action in actions)
            {
                foreach (var binding in action.m_Bindings)
                {
                    if (binding.m_OverridePath == null && binding.m_OverrideInteractions == null && binding.m_OverrideProcessors == null)
                        continue;
                    list.Add(new Dictionary<string, string>
                    {
                        ["action"] = action.actionMap != null ? $"{action.actionMap.name}/{action.name}" : action.name,
                        ["id"] = binding.m_Id ?? string.Empty,
                        ["path"] = binding.m_OverridePath ?? string.Empty,
                        ["interactions"] = binding.m_OverrideInteractions ?? string.Empty,
                        ["processors"] = binding.m_OverrideProcessors ?? string.Empty,
                    });
                }
            }
            return JsonSerializer.Serialize(new Dictionary<string, object> { ["bindings"] = list });
        }

        /// <summary>Clears the override path, interactions and processors of every binding.</summary>
        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            foreach (var action in actions)
                for (var i = 0; i < action.m_Bindings.Count; ++i)
                    SetOverride(action, i, null, null, null);
        }

        /// <summary>Applies overrides saved by SaveBindingOverridesAsJson (matched by binding id, else by action name).</summary>
        public static void LoadBindingOverridesFromJson(this IInputActionCollection2 actions, string json, bool removeExisting = true)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            if (removeExisting)
                actions.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(json))
                return;
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("bindings", out var bindings))
                return;
            foreach (var entry in bindings.EnumerateArray())
            {
                var id = InputActionAsset.Str(entry, "id");
                var actionName = InputActionAsset.Str(entry, "action");
                var path = entry.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                var interactions = InputActionAsset.Str(entry, "interactions");
                var processors = InputActionAsset.Str(entry, "processors");
                foreach (var action in actions)
                {
                    if (id == null)
                    {
                        var full = action.actionMap != null ? $"{action.actionMap.name}/{action.name}" : action.name;
                        if (!string.Equals(full, actionName, StringComparison.OrdinalIgnoreCase) && !string.Equals(action.name, actionName, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    for (var i = 0; i < action.m_Bindings.Count; ++i)
                        if (id == null || string.Equals(action.m_Bindings[i].m_Id, id, StringComparison.OrdinalIgnoreCase))
                            SetOverride(action, i, path, interactions, processors);
                }
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return new RebindingOperation(action, bindingIndex);
        }

        /// <summary>An interactive rebind: it waits for a control to be actuated; no device sends input, so it ends only when cancelled (or when a test calls Complete).</summary>
        public sealed class RebindingOperation : IDisposable
        {
            private readonly InputAction m_Action;
            private readonly int m_TargetBindingIndex;
            private readonly List<string> m_IncludePaths = new List<string>();
            private readonly List<string> m_CancelPaths = new List<string>();
            private Action<RebindingOperation> m_OnComplete;
            private Action<RebindingOperation> m_OnCancel;
            private Action<RebindingOperation, string> m_OnApplyBinding;
            private InputControl m_SelectedControl;
            private bool m_Started;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                m_Action = action;
                m_TargetBindingIndex = bindingIndex;
            }

            public InputAction action => m_Action;
            public InputControl selectedControl => m_SelectedControl;
            /// <summary>The delay asked for after a match; there are no competing matches here.</summary>
            public float waitSecondsAfterMatch { get; private set; }

            public RebindingOperation WithControlsHavingToMatchPath(string path)
            {
                m_IncludePaths.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                m_CancelPaths.Add(binding);
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                m_OnComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                m_OnCancel = callback;
                return this;
            }

            public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> callback)
            {
                m_OnApplyBinding = callback;
                return this;
            }

            public RebindingOperation OnMatchWaitForAnother(float seconds)
            {
                waitSecondsAfterMatch = seconds;
                return this;
            }

            public RebindingOperation Start()
            {
                // Start only raises a flag, so no device input is ever listened for. Unity's Start
                // also throws InvalidOperationException when the action is enabled, and this stub
                // has no such check.
                m_Started = true;
                return this;
            }

            public void Cancel()
            {
                if (!m_Started)
                    return;
                m_Started = false;
                m_OnCancel?.Invoke(this);
            }

            /// <summary>
            /// Stand-in addition (not part of Unity's API): ends a started rebind as if the control had been
            /// actuated. A control under a WithCancelingThrough path cancels; one outside the
            /// WithControlsHavingToMatchPath paths is ignored (returns false); otherwise the control's path
            /// "&lt;Layout&gt;/control" goes to OnApplyBinding when set, else becomes the target binding's override,
            /// and OnComplete is raised.
            /// </summary>
            public bool Complete(InputControl control)
            {
                if (!m_Started || control == null)
                    return false;
                foreach (var cancelPath in m_CancelPaths)
                {
                    if (InputControlPath.MatchesPrefix(cancelPath, control))
                    {
                        Cancel();
                        return true;
                    }
                }
                if (m_IncludePaths.Count > 0 && !m_IncludePaths.Exists(p => InputControlPath.MatchesPrefix(p, control)))
                    return false;
                m_SelectedControl = control;
                var parts = new List<string>();
                for (var c = control; c != null && !(c is InputDevice); c = c.parent)
                    parts.Insert(0, c.name);
                var path = $"<{control.device.layout}>/{string.Join("/", parts)}";
                if (m_OnApplyBinding != null)
                    m_OnApplyBinding(this, path);
                else
                    m_Action.ApplyBindingOverride(m_TargetBindingIndex < 0 ? 0 : m_TargetBindingIndex, path);
                m_Started = false;
                m_OnComplete?.Invoke(this);
                return true;
            }

            public void Dispose()
            {
                m_Started = false;
                m_SelectedControl = null;
            }
        }
    }
}
