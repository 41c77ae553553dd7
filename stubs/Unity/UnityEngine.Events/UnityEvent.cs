// Stand-in for the Unity engine (UnityEngine.Events.UnityEvent, UnityAction, UnityEventBase): not the engine;
// events with listeners added in code, invoked in the order added, after the persistent calls that a scene or
// prefab file holds (a target object and the name of its method, copied with the object that holds the event).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    /// <summary>
    /// Events keep listeners added in code in a list and, on Invoke, first run the persistent
    /// calls, found by reflection on each call's target, then a snapshot of that list, so a
    /// listener added or removed during an invoke takes effect from the next invoke. A persistent
    /// call chooses its arguments by mode: none, the event's own, or the single value kept in its
    /// ArgumentCache.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum PersistentListenerMode { EventDefined = 0, Void = 1, Object = 2, Int = 3, Float = 4, String = 5, Bool = 6 }
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public abstract class UnityEventBase : ISerializationCallbackReceiver
    {
        [NonSerialized] internal readonly List<Delegate> m_Listeners = new List<Delegate>();
        [SerializeField] internal PersistentCallGroup m_PersistentCalls = new PersistentCallGroup();

        protected UnityEventBase() { }

        internal void AddDelegate(Delegate d) { if (d != null) m_Listeners.Add(d); }
        internal void RemoveDelegate(Delegate d)
        {
            // Only the last equal delegate is removed, whereas Unity removes every runtime
            // listener with the same target and method.
            int i = m_Listeners.FindLastIndex(x => x.Equals(d));
            if (i >= 0) m_Listeners.RemoveAt(i);
        }
        internal Delegate[] Snapshot() => m_Listeners.ToArray();


        /// <summary>The persistent calls, in the file's order: the target's method, with the event's arguments
        /// (EventDefined) or none (Void); a call that is off, has no target or no such method is skipped.</summary>
        internal void InvokePersistent(object[] arguments)
        {
            foreach (PersistentCall call in m_PersistentCalls.m_Calls.ToArray())
            {
                if (call.m_CallState == UnityEventCallState.Off || call.m_Target == null || string.IsNullOrEmpty(call.m_MethodName)) continue;
                object[] args = call.m_Mode == PersistentListenerMode.Void ? Array.Empty<object>()
                    : call.m_Mode == PersistentListenerMode.EventDefined ? arguments : new[] { call.m_Arguments.Value(call.m_Mode) };
                Type[] types = Array.ConvertAll(args, a => a?.GetType() ?? typeof(object));
                MethodInfo method = GetValidMethodInfo(call.m_Target, call.m_MethodName, types);
                if (method == null) continue;
                try { method.Invoke(call.m_Target, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
        public void RemoveAllListeners() => m_Listeners.Clear();
        public static MethodInfo GetValidMethodInfo(object obj, string functionName, Type[] argumentTypes) =>
            obj?.GetType().GetMethod(functionName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, argumentTypes, null);
        public static MethodInfo GetValidMethodInfo(Type objectType, string functionName, Type[] argumentTypes) =>
            objectType?.GetMethod(functionName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, argumentTypes, null);

        protected void Invoke(object[] parameters)
        {
            InvokePersistent(parameters);
            foreach (Delegate d in Snapshot())
            {
                try { d.DynamicInvoke(parameters); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize() { }
        void ISerializationCallbackReceiver.OnAfterDeserialize() { }
        public override string ToString() => base.ToString() + " " + GetType().FullName;

        internal static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>The persistent calls of an event, as the file holds them.</summary>
    [Serializable]
    internal sealed class PersistentCallGroup
    {
        [SerializeField] internal List<PersistentCall> m_Calls = new List<PersistentCall>();
    }

    /// <summary>One persistent call: the target object, its method's name, how the method takes its arguments.</summary>
    [Serializable]
    internal sealed class PersistentCall
    {
        [SerializeField] internal Object m_Target;
        [SerializeField] internal string m_MethodName;
        [SerializeField] internal PersistentListenerMode m_Mode = PersistentListenerMode.Void;
        [SerializeField] internal ArgumentCache m_Arguments = new ArgumentCache();
        [SerializeField] internal UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;
    }

    /// <summary>The one argument that a persistent call set in the inspector passes (Object, Int, Float, String or Bool mode).</summary>
    [Serializable]
    internal sealed class ArgumentCache
    {
        [SerializeField] internal Object m_ObjectArgument;
        [SerializeField] internal int m_IntArgument;
        [SerializeField] internal float m_FloatArgument;
        [SerializeField] internal string m_StringArgument;
        [SerializeField] internal bool m_BoolArgument;

        internal object Value(PersistentListenerMode mode) => mode switch
        {
            PersistentListenerMode.Object => m_ObjectArgument,
            PersistentListenerMode.Int => m_IntArgument,
            PersistentListenerMode.Float => m_FloatArgument,
            PersistentListenerMode.String => m_StringArgument,
            _ => m_BoolArgument,
        };
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);
        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            // Each listener runs inside Call, so its exception is logged and later listeners still
            // run; Unity lets the exception leave Invoke, and the later listeners are skipped.
            foreach (Delegate d in Snapshot()) Call(() => ((UnityAction)d)());
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (Delegate d in Snapshot()) Call(() => ((UnityAction<T0>)d)(arg0));
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0, T1 arg1)
        {
            InvokePersistent(new object[] { arg0, arg1 });
            foreach (Delegate d in Snapshot()) Call(() => ((UnityAction<T0, T1>)d)(arg0, arg1));
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            InvokePersistent(new object[] { arg0, arg1, arg2 });
            foreach (Delegate d in Snapshot()) Call(() => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
        {
            InvokePersistent(new object[] { arg0, arg1, arg2, arg3 });
            foreach (Delegate d in Snapshot()) Call(() => ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3));
        }
    }
}
