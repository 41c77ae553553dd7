// The input assets, as the project holds them: the game's input actions (its maps, actions and bindings, from
// the shipped GCU3InputActions.inputactions), the references to the UI actions, and the player prefab that the player
// input manager makes for each player who joins (its input, event system, UI input module and device profile handler).
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class Inputs
    {
        private static InputActionAsset _actions;

        /// <summary>The game's input actions asset, with its bindings: the maps and actions its generated class wraps,
        /// as the project's GCU3InputActions.inputactions holds them (shipped beside the assembly).</summary>
        public static InputActionAsset Actions =>
            // Loaded anew once the engine has destroyed it (a test's new run).
            _actions != null ? _actions : _actions = InputActionAsset.FromJson(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "GCU3InputActions.inputactions")));

        /// <summary>A reference to one of the actions, e.g. "UI/Submit".</summary>
        public static InputActionReference Action(string path) => InputActionReference.Create(Actions.FindAction(path, true));

        /// <summary>The UI input module's actions: the engine's own (move, submit, pointer) and the game's.</summary>
        private static readonly (string field, string action)[] UIModuleActions =
        {
            ("m_PointAction", "Point"), ("m_MoveAction", "MoveDigital"), ("m_SubmitAction", "Submit"), ("m_CancelAction", "Cancel"),
            ("m_LeftClickAction", "Click"), ("m_MiddleClickAction", "MiddleClick"), ("m_RightClickAction", "RightClick"), ("m_ScrollWheelAction", "ScrollWheel"),
            ("_menu", "Menu"), ("_backMenu", "BackMenu"), ("_debugMenu", "DebugMenu"), ("_pause", "Pause"), ("_interact", "Interact"), ("_zoom", "Zoom"),
            ("_alternativeMenu", "AlternativeMenu"), ("_alternativeMenu2", "AlternativeMenu2"), ("_alternativeMenu3", "AlternativeMenu3"), ("_alternativeMenu4", "AlternativeMenu4"),
            ("_alternativeAxisRight", "AlternativeAxisRight"), ("_alternativeAxisLeft", "AlternativeAxisLeft"), ("_tabMove", "TabMove"),
            ("_pagePrevious", "PagePrevious"), ("_pageNext", "PageNext"), ("_primaryDirection", "PrimaryDirection"), ("_secondaryDirection", "SecondaryDirection"),
            ("_dPadDirection", "DPadDirection"), ("_holdSubmit", "SubmitHold"), ("_longHoldSubmit", "SubmitLongHold"), ("_holdCancel", "CancelHold"),
            ("_holdAlternativeMenu", "AlternativeMenuHold"), ("_holdAlternativeMenu2", "AlternativeMenu2Hold"), ("_tabPrevious", "TabPrevious"), ("_tabNext", "TabNext"),
            ("_leftStickPress", "LeftStickPress"), ("_rightStickPress", "RightStickPress"),
        };

        /// <summary>The player prefab: the player's input on the UI map, its (multiplayer) event system and UI input module, and
        /// its device profile handler (the vehicle maps).</summary>
        public static GameObject PlayerPrefab() => UnityEngine.StandIn.Engine.CreatePrefab("Player", root =>
        {
            Add(root, "UnityEngine.InputSystem.UI.MultiplayerEventSystem");
            var fields = new (string, object)[UIModuleActions.Length + 1];
            fields[0] = ("m_ActionsAsset", Actions);
            for (int i = 0; i < UIModuleActions.Length; i++) fields[i + 1] = (UIModuleActions[i].field, Action("UI/" + UIModuleActions[i].action));
            Component module = Add(root, "Drasario.Core.Inputs.InputSystemCustomUIInputModule", fields);
            Component input = Add(root, "UnityEngine.InputSystem.PlayerInput", ("m_Actions", Actions), ("m_DefaultActionMap", "UI"), ("m_UIInputModule", module));
            // The vehicle maps: the default one and the gamepad profile of the options.
            Add(root, "Drasario.GCU3.Inputs.DeviceProfileHandler", ("_playerInput", input));
        });
    }
}
