// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputActionRebindingExtensions): not the package; binding overrides are applied, removed, saved and loaded for real; an interactive rebind waits for input that no device sends, until it is cancelled.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static int GetBindingIndex(this InputAction action, InputBinding bindingMask)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var bindings = action.m_Bindings;
            for (var i = 0; i < bindings.Count; ++i)
                if (bindingMask.Matches(bindings[i]))
                    return i;
            return -1;
        }

        public static int GetBindingIndex(this InputAction action, string group = default, string path = default)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return action.GetBindingIndex(new InputBinding { m_Groups = group, m_Path = path });
        }

        public static int GetBindingIndexForControl(this InputAction action, InputControl control)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (var i = 0; i < action.m_Bindings.Count; ++i)
                if (InputControlPath.Matches(action.m_Bindings[i].effectivePath, control))
                    return i;
            return -1;
        }

        public static string GetBindingDisplayString(this InputAction action, InputBinding.DisplayStringOptions options = default, string group = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var parts = new List<string>();
            for (var i = 0; i < action.m_Bindings.Count; ++i)
            {
                var binding = action.m_Bindings[i];
                if (binding.isPartOfComposite)
                    continue;
                if (group != null && !InputBinding.MaskByGroup(group).Matches(binding))
                    continue;
                var text = action.GetBindingDisplayString(i, options);
                if (!string.IsNullOrEmpty(text))
                    parts.Add(text);
            }
            return string.Join(" | ", parts);
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = default)
            => action.GetBindingDisplayString(bindingIndex, out _, out _, options);

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, out string deviceLayoutName, out string controlPath,
            InputBinding.DisplayStringOptions options = default)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var bindings = action.m_Bindings;
            if (bindingIndex < 0 || bindingIndex >= bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            var binding = bindings[bindingIndex];
            if (binding.isComposite)
            {
                deviceLayoutName = null;
                controlPath = null;
                var parts = new List<string>();
                for (var i = bindingIndex + 1; i < bindings.Count && bindings[i].isPartOfComposite; ++i)
                    parts.Add(bindings[i].ToDisplayString(options));
                return string.Join("/", parts);
            }
            return binding.ToDisplayString(out deviceLayoutName, out controlPath, options);
        }

        public static void ApplyBindingOverride(this InputAction action, string newPath, string group = null, string path = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            action.ApplyBindingOverride(new InputBinding { m_OverridePath = newPath, m_Groups = group, m_Path = path });
        }

        public static void ApplyBindingOverride(this InputAction action, InputBinding bindingOverride)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var mask = new InputBinding { m_Groups = bindingOverride.m_Groups, m_Path = bindingOverride.m_Path, m_Id = bindingOverride.m_Id, m_Name = bindingOverride.m_Name };
            for (var i = 0; i < action.m_Bindings.Count; ++i)
            {
                if (!mask.Matches(action.m_Bindings[i]))
                    continue;
                ApplyAt(action, i, bindingOverride);
            }
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (bindingIndex < 0 || bindingIndex >= action.m_Bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            ApplyAt(action, bindingIndex, bindingOverride);
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (path == null) throw new ArgumentException("Binding path cannot be null", nameof(path));
            action.ApplyBindingOverride(bindingIndex, new InputBinding { m_OverridePath = path });
        }

        private static void ApplyAt(InputAction action, int index, InputBinding bindingOverride)
        {
            var binding = action.m_Bindings[index];
            binding.m_OverridePath = bindingOverride.m_OverridePath;
            binding.m_OverrideInteractions = bindingOverride.m_OverrideInteractions;
            binding.m_OverrideProcessors = bindingOverride.m_OverrideProcessors;
            action.m_Bindings[index] = binding;
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (bindingIndex < 0 || bindingIndex >= action.m_Bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            ApplyAt(action, bindingIndex, default);
        }

        public static void RemoveBindingOverride(this InputAction action, InputBinding bindingMask)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (var i = 0; i < action.m_Bindings.Count; ++i)
                if (bindingMask.Matches(action.m_Bindings[i]))
                    ApplyAt(action, i, default);
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (var i = 0; i < action.m_Bindings.Count; ++i)
                ApplyAt(action, i, default);
        }

        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            if (actions == null) throw new ArgumentNullException(nameof(actions));
            foreach (var action in actions)
                action.RemoveAllBindingOverrides();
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
                    if (!binding.hasOverrides)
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
                    if (actionName != null && id == null)
                    {
                        var full = action.actionMap != null ? $"{action.actionMap.name}/{action.name}" : action.name;
                        if (!string.Equals(full, actionName, StringComparison.OrdinalIgnoreCase) && !string.Equals(action.name, actionName, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    for (var i = 0; i < action.m_Bindings.Count; ++i)
                    {
                        var binding = action.m_Bindings[i];
                        if (id != null && !string.Equals(binding.m_Id, id, StringComparison.OrdinalIgnoreCase))
                            continue;
                        binding.m_OverridePath = path;
                        binding.m_OverrideInteractions = interactions;
                        binding.m_OverrideProcessors = processors;
                        action.m_Bindings[i] = binding;
                    }
                }
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var operation = new RebindingOperation().WithAction(action);
            if (bindingIndex >= 0)
                operation.WithTargetBinding(bindingIndex);
            return operation;
        }

        /// <summary>An interactive rebind: it waits for a control to be actuated; no device sends input, so it ends only when cancelled (or when a test calls Complete).</summary>
        public sealed class RebindingOperation : IDisposable
        {
            public const float kDefaultMagnitudeThreshold = 0.2f;

            private InputAction m_Action;
            private int m_TargetBindingIndex = -1;
            private string m_ExpectedLayout;
            private string m_BindingGroup;
            private readonly List<string> m_IncludePaths = new List<string>();
            private readonly List<string> m_ExcludePaths = new List<string>();
            private readonly List<string> m_CancelPaths = new List<string>();
            private Action<RebindingOperation> m_OnComplete;
            private Action<RebindingOperation> m_OnCancel;
            private Action<RebindingOperation> m_OnPotentialMatch;
            private Action<RebindingOperation, string> m_OnApplyBinding;
            private Func<InputControl, string> m_OnGeneratePath;
            private readonly List<InputControl> m_Candidates = new List<InputControl>();
            private float m_WaitSecondsAfterMatch;
            private float m_Timeout;

            public InputAction action => m_Action;
            public InputControl selectedControl => m_Candidates.Count > 0 ? m_Candidates[0] : null;
            public ReadOnlyArray<InputControl> candidates => new ReadOnlyArray<InputControl>(m_Candidates.ToArray());
            public ReadOnlyArray<float> scores => new ReadOnlyArray<float>(new float[m_Candidates.Count]);
            public ReadOnlyArray<float> magnitudes => new ReadOnlyArray<float>(new float[m_Candidates.Count]);
            public string expectedControlType => m_ExpectedLayout;
            public float timeout => m_Timeout;
            public float waitSecondsAfterMatch => m_WaitSecondsAfterMatch;
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }
            public double startTime { get; private set; }

            public RebindingOperation WithAction(InputAction action)
            {
                m_Action = action;
                m_ExpectedLayout = action?.expectedControlType;
                return this;
            }

            public RebindingOperation WithTargetBinding(int bindingIndex)
            {
                m_TargetBindingIndex = bindingIndex;
                return this;
            }

            public RebindingOperation WithBindingGroup(string group)
            {
                m_BindingGroup = group;
                return this;
            }

            public RebindingOperation WithExpectedControlType(string layoutName)
            {
                m_ExpectedLayout = layoutName;
                return this;
            }

            public RebindingOperation WithExpectedControlType<TControl>() where TControl : InputControl
                => WithExpectedControlType(typeof(TControl).Name);

            public RebindingOperation WithControlsHavingToMatchPath(string path)
            {
                m_IncludePaths.Add(path);
                return this;
            }

            public RebindingOperation WithControlsExcluding(string path)
            {
                m_ExcludePaths.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                m_CancelPaths.Add(binding);
                return this;
            }

            public RebindingOperation WithCancelingThrough(InputControl control)
                => WithCancelingThrough(control?.path);

            public RebindingOperation WithMatchingEventsBeingSuppressed(bool value = true) => this;

            public RebindingOperation WithMagnitudeHavingToBeGreaterThan(float magnitude) => this;

            public RebindingOperation WithoutGeneralizingPathOfSelectedControl() => this;

            public RebindingOperation WithTimeout(float timeInSeconds)
            {
                m_Timeout = timeInSeconds;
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

            public RebindingOperation OnPotentialMatch(Action<RebindingOperation> callback)
            {
                m_OnPotentialMatch = callback;
                return this;
            }

            public RebindingOperation OnGeneratePath(Func<InputControl, string> callback)
            {
                m_OnGeneratePath = callback;
                return this;
            }

            public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> callback)
            {
                m_OnApplyBinding = callback;
                return this;
            }

            public RebindingOperation OnMatchWaitForAnother(float seconds)
            {
                m_WaitSecondsAfterMatch = seconds;
                return this;
            }

            public RebindingOperation Start()
            {
                if (started)
                    return this;
                if (m_Action == null)
                    throw new InvalidOperationException("Must set action to rebind before starting rebind operation");
                started = true;
                completed = false;
                canceled = false;
                startTime = Time.realtimeSinceStartup;
                return this;
            }

            public void Cancel()
            {
                if (!started)
                    return;
                started = false;
                canceled = true;
                m_OnCancel?.Invoke(this);
            }

            /// <summary>
            /// Stand-in addition (not part of Unity's API): ends a started rebind as if the control had been
            /// actuated. A control matching a WithCancelingThrough path cancels; one excluded or not matching
            /// the required paths is ignored (returns false); otherwise the binding takes the control's path
            /// (through OnApplyBinding when set) and OnComplete is raised.
            /// </summary>
            public bool Complete(InputControl control)
            {
                if (!started || control == null)
                    return false;
                foreach (var cancelPath in m_CancelPaths)
                {
                    if (InputControlPath.MatchesPrefix(cancelPath, control))
                    {
                        Cancel();
                        return true;
                    }
                }
                foreach (var excluded in m_ExcludePaths)
                    if (InputControlPath.MatchesPrefix(excluded, control))
                        return false;
                if (m_IncludePaths.Count > 0)
                {
                    var included = false;
                    foreach (var include in m_IncludePaths)
                        if (InputControlPath.MatchesPrefix(include, control))
                            included = true;
                    if (!included)
                        return false;
                }
                m_Candidates.Clear();
                m_Candidates.Add(control);
                m_OnPotentialMatch?.Invoke(this);
                var path = m_OnGeneratePath?.Invoke(control) ?? $"<{control.device.layout}>/{InputControlPathOfControl(control)}";
                if (m_OnApplyBinding != null)
                {
                    m_OnApplyBinding(this, path);
                }
                else
                {
                    var index = m_TargetBindingIndex;
                    if (index < 0 && m_BindingGroup != null)
                        index = m_Action.GetBindingIndex(InputBinding.MaskByGroup(m_BindingGroup));
                    if (index < 0)
                        index = 0;
                    if (index < m_Action.m_Bindings.Count)
                        m_Action.ApplyBindingOverride(index, path);
                }
                started = false;
                completed = true;
                m_OnComplete?.Invoke(this);
                return true;
            }

            private static string InputControlPathOfControl(InputControl control)
            {
                var parts = new List<string>();
                for (var c = control; c != null && !(c is InputDevice); c = c.parent)
                    parts.Insert(0, c.name);
                return string.Join("/", parts);
            }

            public RebindingOperation Reset()
            {
                Cancel();
                m_Candidates.Clear();
                started = completed = canceled = false;
                return this;
            }

            public void Dispose()
            {
                if (started)
                    Cancel();
                m_Candidates.Clear();
            }
        }
    }
}
