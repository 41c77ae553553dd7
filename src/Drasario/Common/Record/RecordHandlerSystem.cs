/*
 * Drives a set of record handlers kept in a PackedMap. Add returns an id that Get, Run, Pause,
 * Resume, Stop and Remove take, while the All variants, Update and Delete walk the dense storage
 * by position with At(i). Update calls Execute only on handlers in the Running state, so a handler
 * must be Run before it advances. Delete deletes every handler and then drops the map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Record
{
    /// <summary>
    /// Drives a set of handlers that are addressed by the ids PackedMap returns from Add.
    /// </summary>
    public class RecordHandlerSystem<T_RecordHandler> where T_RecordHandler : IRecordHandler
    {
        /// <summary>
        /// Each handler's Delete runs before the map is cleared, and the map field is then set to
        /// null, so this system cannot be used after Delete.
        /// </summary>
        public void Delete()
        {
            int recordHandlerCount = _IRecordHandler.Count;
            for (int i = 0; i < recordHandlerCount; i++)
            {
                _IRecordHandler.At(i).Delete();
            }

            _IRecordHandler.Clear();
            _IRecordHandler = null;
        }

        /// <summary>
        /// The id is the value Add returned, not a position in the dense storage that At reads.
        /// </summary>
        public T_RecordHandler Get(int id)
        {
            return _IRecordHandler[id];
        }

        public int Add(T_RecordHandler recordHandler)
        {
            return _IRecordHandler.Add(recordHandler);
        }

        public void Remove(int id)
        {
            _IRecordHandler.Remove(id);
        }

        public void Run(int id)
        {
            _IRecordHandler[id].Run();
        }

        public void RunAll()
        {
            int recordHandlerCount = _IRecordHandler.Count;
            // At(i) iterates the dense storage, which is not the same as the ids.
            for (int i = 0; i < recordHandlerCount; i++)
            {
                _IRecordHandler.At(i).Run();
            }
        }

        public void Pause(int key)
        {
            _IRecordHandler[key].Pause();
        }

        public void PauseAll()
        {
            int recordHandlerCount = _IRecordHandler.Count;
            for (int i = 0; i < recordHandlerCount; i++)
            {
                _IRecordHandler.At(i).Pause();
            }
        }

        public void Resume(int key)
        {
            _IRecordHandler[key].Resume();
        }

        public void ResumeAll()
        {
            int recordHandlerCount = _IRecordHandler.Count;
            for (int i = 0; i < recordHandlerCount; i++)
            {
                _IRecordHandler.At(i).Resume();
            }
        }

        public void Stop(int key)
        {
            _IRecordHandler[key].Stop();
        }

        public void StopAll()
        {
            int recordHandlerCount = _IRecordHandler.Count;
            for (int i = 0; i < recordHandlerCount; i++)
            {
                _IRecordHandler.At(i).Stop();
            }
        }

        /// <summary>
        /// Execute's bool result is ignored here, so a handler stays in the map and keeps being
        /// visited until Remove is called with its id.
        /// </summary>
        public void Update(float deltaTime)
        {
            int recordHandlerCount = _IRecordHandler.Count;
            for (int i = 0; i < recordHandlerCount; i++)
            {
                T_RecordHandler recordHandler = _IRecordHandler.At(i);
                // Only handlers in the Running state advance. Paused and finished handlers are
                // skipped.
                if (recordHandler.State == RecordHandlerState.Running)
                    recordHandler.Execute(deltaTime);
            }
        }

        /// <summary>
        /// Every method reads this field; Delete sets it to null.
        /// </summary>
        private PackedMap<T_RecordHandler> _IRecordHandler = new PackedMap<T_RecordHandler>();
    }
}
