// Stand-in for the Unity engine (UnityEngine.LowLevel.PlayerLoop, PlayerLoopSystem): not the engine; the tree of
// steps that the stand-in player loop (UnityEngine.StandIn.Engine) runs each frame, which the game may change.
using System;
using System.Collections.Generic;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;

        public override string ToString() => type?.Name ?? "";
    }

    public class PlayerLoop
    {
        static PlayerLoopSystem? s_Current;

        static PlayerLoopSystem Step(Type t) => new PlayerLoopSystem { type = t };

        static PlayerLoopSystem Phase(Type t)
        {
            var subs = new List<PlayerLoopSystem>();
            // Each step here has only its type, with no updateDelegate or updateFunction, so it
            // does nothing itself; Unity's default steps point at native update functions.
            foreach (Type nested in t.GetNestedTypes()) subs.Add(Step(nested));
            return new PlayerLoopSystem { type = t, subSystemList = subs.ToArray() };
        }

        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(UnityEngine.PlayerLoop.TimeUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.Initialization)),
                Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.Update)),
                Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate)),
            }
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop()
        {
            if (s_Current == null) s_Current = GetDefaultPlayerLoop();
            return Copy(s_Current.Value);
        }

        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_Current = Copy(loop); }

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null)
            {
                var subs = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < subs.Length; i++) subs[i] = Copy(s.subSystemList[i]);
                s.subSystemList = subs;
            }
            return s;
        }
    }
}
