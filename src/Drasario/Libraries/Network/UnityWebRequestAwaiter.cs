/*
 * Makes UnityWebRequestAsyncOperation awaitable: the GetAwaiter extension wraps it, and the
 * awaiter checks isDone after each Task.Yield before resuming the caller.
 */
using System;
using System.Threading.Tasks;
using UnityEngine.Networking;
using System.Runtime.CompilerServices;

namespace Drasario.Libraries.Network
{
    public class UnityWebRequestAwaiter : INotifyCompletion
    {
        UnityWebRequestAsyncOperation asyncOp;
        public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp)
        {
            this.asyncOp = asyncOp;
        }
        public bool IsCompleted { get { return asyncOp.isDone; } }

        /// <summary>
        /// Returns nothing and raises nothing, so callers must read the request itself to find
        /// errors.
        /// </summary>
        public void GetResult() { }

        /// <summary>
        /// Declared async void, so the polling loop runs detached from the caller.
        /// </summary>
        public async void OnCompleted(Action continuation)
        {
            while (!asyncOp.isDone)
            {
                await Task.Yield();             
            }
            continuation?.Invoke();
        }

    }
    public static class ExtensionMethods
    {
        public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp)
        {
            return new UnityWebRequestAwaiter(asyncOp);
        }
    }
}
