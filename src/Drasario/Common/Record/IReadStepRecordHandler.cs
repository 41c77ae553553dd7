/*
 * Playback-only record handler: every Execute call ignores its delta time, has the subclass read
 * the record through ReadRecord, and returns true.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common.Record
{
    public abstract class IReadStepRecordHandler<t_container, t_step> : IStepRecordHandler<t_container, t_step>
        where t_container : IStepContainer<t_step>, new()
        where t_step : IStep, new()
    {
        protected abstract void ReadRecord();

        /// <summary>
        /// maxNbFrame sets how many steps the base preallocates into its pool.
        /// </summary>
        public IReadStepRecordHandler(int maxNbFrame) : base(maxNbFrame)
        {
        }

        public override bool Execute(float deltaTime)
        {
            ReadRecord();
            return true;
        }
    }
}
