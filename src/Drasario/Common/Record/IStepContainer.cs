/*
 * Serializable, deletable step list: Init sets Capacity, GetNextOverwritenStep returns a step, and
 * t_step needs a parameterless constructor.
 */
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Common.Record
{
    public interface IStepContainer<t_step> : IList<t_step>, ISerializable, IDeletable where t_step : IStep, new()
    {
        int Capacity { get; }

        void Init(int capacity);

        t_step GetNextOverwritenStep();
    }
}
