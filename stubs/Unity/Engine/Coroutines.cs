// Stand-in for the Unity engine's coroutine scheduler and MonoBehaviour.Invoke: not the engine; coroutines run
// until their first yield when started and resume in the player loop as the yielded value says.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        internal enum WaitKind { NextFrame, Condition, EndOfFrame, FixedUpdate }

        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            // This stub starts the routine whatever the owner's state, unlike Unity, which logs an
            // error and starts nothing when StartCoroutine is called on a behaviour whose
            // GameObject is inactive.
            var co = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            s_Running.Remove(co);
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        static void Step(Coroutine co)
        {
            co.m_Wait = null;
            while (!co.m_Done)
            {
                if (co.m_Owner != null && (co.m_Owner.m_Destroyed)) { Finish(co); return; }
                if (co.m_Stack.Count == 0) { Finish(co); return; }
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                co.m_YieldFrame = Time.frameCount;
                switch (y)
                {
                    case null:
                        co.m_WaitKind = WaitKind.NextFrame;
                        return;
                    case WaitForSeconds w:
                    {
                        float until = Time.time + w.m_Seconds;
                        co.m_WaitKind = WaitKind.Condition;
                        co.m_Wait = () => Time.time >= until;
                        return;
                    }
                    case WaitForEndOfFrame _:
                        co.m_WaitKind = WaitKind.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        co.m_WaitKind = WaitKind.FixedUpdate;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_WaitKind = WaitKind.Condition;
                        co.m_Wait = () => other.m_Done;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_WaitKind = WaitKind.Condition;
                        co.m_Wait = () => op.isDone;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    default:
                        if (Engine.TryGetYieldWait(y, out Func<bool> ready))
                        {
                            co.m_WaitKind = WaitKind.Condition;
                            co.m_Wait = ready;
                            return;
                        }
                        co.m_WaitKind = WaitKind.NextFrame;
                        return;
                }
            }
        }

        /// <summary>Resumes the coroutines waiting for the given point of the frame.</summary>
        internal static void Resume(WaitKind point)
        {
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner != null && co.m_Owner.m_Destroyed) { Finish(co); continue; }
                bool ready;
                if (point == WaitKind.NextFrame)
                {
                    // Whatever was yielded this frame waits at least until the next one.
                    if (co.m_YieldFrame >= Time.frameCount) continue;
                    if (co.m_WaitKind == WaitKind.NextFrame) ready = true;
                    else if (co.m_WaitKind == WaitKind.Condition)
                    {
                        try { ready = co.m_Wait == null || co.m_Wait(); }
                        catch (Exception e) { Debug.LogException(e, co.m_Owner); Finish(co); continue; }
                    }
                    else ready = false;
                }
                else ready = co.m_WaitKind == point;
                if (ready) Step(co);
            }
        }

        internal static int Count => s_Running.Count;

        internal static void Clear()
        {
            foreach (Coroutine co in s_Running.ToArray()) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == owner && co.m_Routine == routine) Finish(co);
        }
        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.m_Owner == owner) Finish(routine);
        }
        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == owner && co.m_MethodName == methodName) Finish(co);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == owner) Finish(co);
        }
    }

    internal static class Invokes
    {
        sealed class Entry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
            public float Repeat;
            public bool Cancelled;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_Entries.Add(new Entry { Owner = owner, Method = method, Due = Time.time + Math.Max(0f, time), Repeat = repeat });
        }

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            foreach (Entry e in s_Entries.ToArray())
                if (e.Owner == owner && (method == null || e.Method == method)) { e.Cancelled = true; s_Entries.Remove(e); }
        }

        internal static void Clear() => s_Entries.Clear();

        internal static void Run()
        {
            foreach (Entry e in s_Entries.ToArray())
            {
                if (e.Cancelled) continue;
                if (e.Owner == null || e.Owner.m_Destroyed) { s_Entries.Remove(e); continue; }
                if (Time.time < e.Due) continue;
                // Invoked even when the script is disabled; waits while its GameObject is inactive.
                if (e.Owner.m_GameObject == null || !e.Owner.m_GameObject.activeInHierarchy) continue;
                if (e.Repeat > 0f) e.Due += e.Repeat;
                else s_Entries.Remove(e);
                MethodInfo m = Lifecycle.Find(e.Owner.GetType(), e.Method);
                if (m == null) { Debug.LogError($"Trying to Invoke method: {e.Owner.GetType().Name}.{e.Method} couldn't be called."); continue; }
                Lifecycle.Call(e.Owner, e.Method);
            }
        }
    }
}
