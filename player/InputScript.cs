// A user's input, played from a file: the engine's part of the keyboard, mouse and gamepad that are
// connected for the run. Each line holds a frame, then a key, button or pointer action and its target:
//     400 key Enter                  a key of the keyboard (its control name: enter, escape, upArrow, a, ...)
//     450 gamepad buttonSouth        a control of the gamepad (buttonSouth, start, dpad/down, leftStick/left, ...)
//     500 click Canvas/Menu/Play     the mouse moves over the object at that path and its left button is pressed
//     2400 key upArrow 1500          a number after the target: the control is held for that many frames
//     1200 type someone@example.com  the text is typed on the keyboard: its characters go to the focused text field
// On that frame (Time.frameCount, at the input update of the player loop) the control is pressed on the
// device, and on the next frame (or when its frames are over) released; the game reads it through its own input actions as it reads a
// real device. Empty lines and lines starting with # are skipped.
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public sealed class InputScript
    {
        private readonly struct Line
        {
            public Line(int frame, string kind, string target, int hold) { Frame = frame; Kind = kind; Target = target; Hold = hold; }
            public int Frame { get; }
            public string Kind { get; }
            public string Target { get; }
            public int Hold { get; }
        }

        private readonly List<Line> _lines = new List<Line>();
        private readonly List<(int Frame, Action Release)> _releases = new List<(int, Action)>();
        private readonly List<string> _performed = new List<string>();
        private Keyboard _keyboard;
        private Gamepad _gamepad;
        private Mouse _mouse;
        private int _next;

        /// <summary>The last frame that the file presses or holds something on.</summary>
        public int LastFrame { get; private set; }

        /// <summary>Reads the file; a line that is not "frame kind target [frames held]" stops the run with its line number.</summary>
        public static InputScript Load(string path)
        {
            var script = new InputScript();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || !int.TryParse(parts[0], out int frame) || frame < 1
                    || Array.IndexOf(new[] { "key", "gamepad", "click", "type" }, parts[1].ToLowerInvariant()) < 0)
                    throw new FormatException($"{path}:{i + 1}: expected \"<frame> key|gamepad|click|type <target>\", found \"{line}\"");
                string target = parts[2].Trim();
                int space = target.LastIndexOfAny(new[] { ' ', '\t' });
                int hold = 1;
                if (parts[1].ToLowerInvariant() != "type" && space > 0 && int.TryParse(target.Substring(space + 1), out hold))
                {
                    if (hold < 1) throw new FormatException($"{path}:{i + 1}: a control is held for one frame or more, found \"{line}\"");
                    target = target.Substring(0, space).Trim();
                }
                else hold = 1;
                script._lines.Add(new Line(frame, parts[1].ToLowerInvariant(), target, hold));
                script.LastFrame = Math.Max(script.LastFrame, frame + hold - 1);
            }
            script._lines.Sort((a, b) => a.Frame.CompareTo(b.Frame));
            return script;
        }

        /// <summary>Uses the machine's keyboard and mouse (connected if they are not yet) and connects a gamepad if the
        /// file presses one; plays the lines at the input update of each frame.</summary>
        public void Connect()
        {
            _keyboard = Device<Keyboard>(true);
            _mouse = Device<Mouse>(true);
            _gamepad = Device<Gamepad>(_lines.Exists(l => l.Kind == "gamepad"));
            Console.WriteLine($"input devices: {_keyboard.name}, {_mouse.name}" + (_gamepad != null ? $", {_gamepad.name}" : string.Empty));
            InputSystem.onActionChange += (actionOrMap, change) =>
            {
                if (change != InputActionChange.ActionPerformed || actionOrMap is not InputAction action) return;
                if (!_performed.Contains(action.ToString()))
                    _performed.Add(action.ToString());
                // A hold performs later than its line's frame, once held for its time.
                if (action.interactions != null && action.interactions.Contains("Hold"))
                    Console.WriteLine($"input at frame {Time.frameCount}: held: performed {action}");
            };
            Engine.SetBuiltIn(typeof(UnityEngine.PlayerLoop.PreUpdate.NewInputUpdate), Update);
        }

        private static TDevice Device<TDevice>(bool needed) where TDevice : InputDevice
        {
            foreach (InputDevice device in InputSystem.devices)
            {
                if (device is TDevice found) return found;
            }
            return needed ? InputSystem.AddDevice<TDevice>() : null;
        }

        private void Update()
        {
            foreach (var held in _releases.FindAll(r => r.Frame <= Time.frameCount)) held.Release();
            _releases.RemoveAll(r => r.Frame <= Time.frameCount);
            while (_next < _lines.Count && _lines[_next].Frame <= Time.frameCount)
            {
                Line line = _lines[_next++];
                _performed.Clear();
                string said = Press(line);
                string read = said ?? (_performed.Count > 0 ? "performed " + string.Join(", ", _performed) : "no enabled action of the game reads it");
                string held = line.Hold > 1 ? $" (held {line.Hold} frames)" : string.Empty;
                Console.WriteLine($"input at frame {Time.frameCount}: {line.Kind} {line.Target}{held}: {read}");
            }
        }

        /// <summary>Presses the line's control (released when its frames are over), or types its text; the problem, if it cannot
        /// be pressed, or where the text went.</summary>
        private string Press(Line line)
        {
            int release = Time.frameCount + line.Hold;
            if (line.Kind == "type")
            {
                foreach (char character in line.Target) InputSystem.QueueTextEvent(_keyboard, character);
                GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
                if (field == null || !field.isFocused) return "no text field has the focus: nothing took the text";
                string text = field.contentType == TMP_InputField.ContentType.Password ? new string('*', field.text.Length) : field.text;
                return $"typed into {field.name}, which holds \"{text}\"";
            }
            if (line.Kind == "click")
            {
                GameObject target = GameObject.Find(line.Target);
                if (target == null) return "no object at that path on screen";
                InputState.Change(_mouse.position, ScreenPoint(target));
                InputState.Change(_mouse.leftButton, 1f);
                _releases.Add((release, () => InputState.Change(_mouse.leftButton, 0f)));
                return null;
            }

            InputDevice device = line.Kind == "key" ? _keyboard : (InputDevice)_gamepad;
            if (!(device.TryGetChildControl(line.Target) is ButtonControl button)) return $"the {device.name} has no button named so";

            // A direction of a stick or d-pad: the device reports the whole stick's position.
            if (button.parent is Vector2Control stick)
            {
                Vector2 direction = button.name == "up" ? Vector2.up : button.name == "down" ? Vector2.down : button.name == "left" ? Vector2.left : Vector2.right;
                InputState.Change(stick, direction);
                _releases.Add((release, () => InputState.Change(stick, Vector2.zero)));
                return null;
            }
            InputState.Change(button, 1f);
            _releases.Add((release, () => InputState.Change(button, 0f)));
            return null;
        }

        /// <summary>The screen point at the middle of the object's rectangle (its position, for an object without one).</summary>
        private static Vector2 ScreenPoint(GameObject target)
        {
            Vector3 world = target.transform.position;
            if (target.transform is RectTransform rect)
            {
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                world = (corners[0] + corners[2]) * 0.5f;
            }
            Canvas canvas = target.GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            return camera != null ? (Vector2)camera.WorldToScreenPoint(world) : (Vector2)world;
        }
    }
}
