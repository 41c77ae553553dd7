// Stand-in for the Unity engine (UnityEngine.Jobs: TransformAccessArray, TransformAccess, IJobParallelForTransform):
// not the engine; the array holds the Transforms (added as such or by instance id) in a managed list reached through
// a GCHandle, and a scheduled transform job runs at once over every element on the calling thread.
using System;
using System.Collections.Generic;
using Unity.Jobs;

namespace UnityEngine.Jobs
{
    public struct TransformAccessArray : IDisposable
    {
        IntPtr m_Handle;

        /// <summary>
        /// desiredJobCount is ignored here, while Unity uses it to split the array's transforms
        /// into jobs.
        /// </summary>
        public TransformAccessArray(int capacity, int desiredJobCount = -1)
        {
            m_Handle = Unity.Collections.ManagedHandles.Alloc(new List<Transform>(Math.Max(0, capacity)));
        }
        public TransformAccessArray(Transform[] transforms, int desiredJobCount = -1) : this(transforms.Length, desiredJobCount)
        {
            List.AddRange(transforms);
        }

        internal List<Transform> List => Unity.Collections.ManagedHandles.Get<List<Transform>>(m_Handle, "TransformAccessArray");
        public bool isCreated => m_Handle != IntPtr.Zero;
        public int length => List.Count;
        public int capacity { get => List.Capacity; set => List.Capacity = Math.Max(value, List.Count); }
        public Transform this[int index] { get => List[index]; set => List[index] = value; }
        public void Add(Transform transform) { List.Add(transform); }
        public void Add(int instanceId) { List.Add(Object.FromInstanceID(instanceId) as Transform); }
        public void RemoveAtSwapBack(int index)
        {
            var list = List;
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
        public void Dispose()
        {
            Unity.Collections.ManagedHandles.Free(m_Handle);
            m_Handle = IntPtr.Zero;
        }
    }

    public struct TransformAccess
    {
        readonly Transform m_Transform;
        internal TransformAccess(Transform transform) { m_Transform = transform; }
        public bool isValid => m_Transform != null;
        public Vector3 position { get => m_Transform.position; set => m_Transform.position = value; }
        public Quaternion rotation { get => m_Transform.rotation; set => m_Transform.rotation = value; }
        public Vector3 localPosition { get => m_Transform.localPosition; set => m_Transform.localPosition = value; }
        public Quaternion localRotation { get => m_Transform.localRotation; set => m_Transform.localRotation = value; }
        public Vector3 localScale { get => m_Transform.localScale; set => m_Transform.localScale = value; }
        public Matrix4x4 localToWorldMatrix => m_Transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => m_Transform.worldToLocalMatrix;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { m_Transform.SetPositionAndRotation(position, rotation); }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { m_Transform.GetPositionAndRotation(out position, out rotation); }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { m_Transform.localPosition = localPosition; m_Transform.localRotation = localRotation; }
    }

    public interface IJobParallelForTransform
    {
        void Execute(int index, TransformAccess transform);
    }

    public static class IJobParallelForTransformExtensions
    {
        static void RunAll<T>(ref T jobData, TransformAccessArray transforms) where T : struct, IJobParallelForTransform
        {
            var list = transforms.List;
            for (int i = 0; i < list.Count; i++) jobData.Execute(i, new TransformAccess(list[i]));
        }
        /// <summary>
        /// The returned handle is always default and the job has already finished, with dependsOn
        /// completed first; Unity instead returns a handle to a job that may still be running on
        /// worker threads.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, TransformAccessArray transforms, JobHandle dependsOn = default) where T : struct, IJobParallelForTransform
        { dependsOn.Complete(); RunAll(ref jobData, transforms); Unity.Jobs.JobCompletion<T>.Done(ref jobData); return default; }
    }
}
