/*
 * A recorded car frame whose motion lives in a one-element persistent NativeArray that a job may
 * fill. Every method here that touches the array first completes DataFetchingJobHandle. This
 * ensures the job has finished writing before the array is read, serialized, allocated or
 * disposed.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Common.Record;

using Unity.Collections;
using Unity.Jobs;

namespace Drasario.Vehicle.Record
{
    public class CarFrameDynamicsStep : IStep, ISerializable, IVersionable, IDeletable
    {
        private static readonly byte CURRENT_VERSION = 2;

        /// <summary>
        /// Set by whoever schedules the job that writes into CarMotion, and completed here before
        /// each access.
        /// </summary>
        public JobHandle DataFetchingJobHandle;

        /// <summary>
        /// Allocated with Allocator.Persistent, so it stays alive until Delete disposes it.
        /// </summary>
        public NativeArray<CarMotion> CarMotion;

        private float _deltaTime;
        private float _time;

        private bool _initialized;


        public float DeltaTime
        {
            get { return _deltaTime; }
            set { _deltaTime = value; }
        }
        public float Time
        {
            get { return _time; }
            set { _time = value; }
        }

        public void Delete()
        {
            DataFetchingJobHandle.Complete();

            if (CarMotion.IsCreated)
            {
                CarMotion.Dispose();
            }
        }
        public void Initialize()
        {
            DataFetchingJobHandle.Complete();
            // Cleared after completing so the reinitialized step starts without a pending job.
            DataFetchingJobHandle = default;

            if (!CarMotion.IsCreated)
            {
                CarMotion = new NativeArray<CarMotion>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            }
            
            _deltaTime = 0;
            _time = 0;

            _initialized = true;
        }
        public bool IsInitialized() => _initialized;

        public void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            DataFetchingJobHandle.Complete();

            serializer.Serialize(ref _deltaTime, "deltaTime");
            
            // Data below version 2 has no time entry, so reading it skips the field and _time
            // keeps its current value; writing always emits it.
            if (parentDataVersion >= 2 || serializer.IsWriting())
            {
                serializer.Serialize(ref _time, "Time");
            }

            // A local copy is needed because SerializeObject takes a ref, which the NativeArray
            // indexer cannot provide. On write the value is stored back unchanged; on read the
            // local receives the decoded motion.
            CarMotion carMotion = default;

            if (serializer.IsWriting())
            {
                carMotion = CarMotion[0];
            }
            else
            {
                // A read can target a step that was never initialized, so the array is allocated
                // here before element 0 is written.
                if (!CarMotion.IsCreated)
                {
                    CarMotion = new NativeArray<global::Drasario.Vehicle.CarMotion>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                }
            }

            serializer.SerializeObject(ref carMotion, "motion", parentDataVersion);

            CarMotion[0] = carMotion;

            if (serializer.IsReading())
            {
                _initialized = true;
            }
        }

        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
    }
}
