// Stand-in for the Unity engine (UnityEngine.MonoBehaviour): not the engine; a script component whose lifecycle
// methods (Awake, OnEnable, Start, Update, ...) are found by name and called by the stand-in player loop, with
// coroutines and Invoke.
using System;
using System.Collections;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnableCalled;
        internal int m_ExecutionOrder;
        internal long m_Sequence;
        CancellationTokenSource m_DestroyCts;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (m_DestroyCts == null)
                {
                    m_DestroyCts = new CancellationTokenSource();
                    if (m_Destroyed) m_DestroyCts.Cancel();
                }
                return m_DestroyCts.Token;
            }
        }
        internal void CancelDestroyToken() { m_DestroyCts?.Cancel(); }

        public static void print(object message) => Debug.Log(message);

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled && !(m_GameObject != null && m_GameObject.activeInHierarchy))
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        /// <summary>
        /// Unlike Unity, which refuses to start any coroutine on an inactive game object and logs
        /// an error, this string overload never checks whether the object is active, so it starts
        /// the coroutine anyway whenever the named method yields an enumerator.
        /// </summary>
        public Coroutine StartCoroutine(string methodName, object value)
        {
            IEnumerator e = Lifecycle.InvokeForEnumerator(this, methodName, value);
            if (e == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            return Coroutines.Start(this, e, methodName);
        }
        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);
        public void StopCoroutine(string methodName) => Coroutines.Stop(this, methodName);
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);
    }

    public class UnassignedReferenceException : SystemException
    {
        public UnassignedReferenceException() { }
        public UnassignedReferenceException(string message) : base(message) { }
        public UnassignedReferenceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
