/*
 * Two step containers for the record handlers: a fixed-capacity circular list that can hand out
 * the step it is about to overwrite, and a growable list that never does. Each one serializes its
 * steps, and on Delete it deletes every step before clearing.
 */
using Drasario.Common;
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Record
{
    public class StepCircularList<t_step> : CircularList<t_step>, IStepContainer<t_step>, ISerializable, IDeletable
        where t_step : IStep, new()
    {
        // PUBLIC

        int IStepContainer<t_step>.Capacity
        {
            get
            {
                return Capacity;
            }
        }

        void IStepContainer<t_step>.Init(int capacity)
        {
            Init(capacity);
        }

        /// <summary>
        /// Returns default unless the ring is full.
        /// </summary>
        public t_step GetNextOverwritenStep()
        {
            if(Count == Capacity)
            {
                return this[Count];
            }

            return default;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // Capacity and count go through locals so that the same calls either write them or
            // read them back.
            int capacity = Capacity;
            serializer.Serialize(ref capacity, "capacity");

            int count = Count;
            serializer.Serialize(ref count, "count");

            if (serializer.IsWriting())
            {
                for (int i = 0; i < count; ++i)
                {
                    var step = this[i];
                    serializer.SerializeObject(ref step, i.ToString());
                }
            }
            else
            {
                // Reading resizes the item array to the stored capacity, then adds the stored
                // number of steps back in their written order.
                Clear();
                Items = new t_step[capacity];
                for (int i = 0; i < count; ++i)
                {
                    t_step step = default;
                    serializer.SerializeObject(ref step, i.ToString());
                    Add(step);
                }
            }
        }

        public void Delete()
        {
            foreach (var step in this)
            {
                step.Delete();
            }

            Clear();
        }
    }

    public class StepList<t_step> : List<t_step>, IStepContainer<t_step>, ISerializable, IDeletable
        where t_step : IStep, new()
    {
        // PUBLIC

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            List<t_step> steps = this;

            serializer.SerializeObjects(ref steps, "steps", parentDataVersion);
        }

        void IStepContainer<t_step>.Init(int capacity)
        {
            // Only presets the list's capacity; the list still grows past it.
            Capacity = capacity;
        }

        int IStepContainer<t_step>.Capacity
        {
            get
            {
                return Capacity;
            }
        }

        public t_step GetNextOverwritenStep()
        {
            // The list never wraps, so there is nothing to overwrite and appending always gets a
            // default candidate.
            return default;
        }

        public void Delete()
        {
            foreach (var step in this)
            {
                step.Delete();
            }

            Clear();
        }
    }
}
