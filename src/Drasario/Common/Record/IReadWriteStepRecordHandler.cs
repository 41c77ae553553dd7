/*
 * Record handler that either records or plays back, depending on Write. While writing, each
 * Execute has the subclass write a step and then advances Time by the delta; otherwise it reads
 * the record.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common.Record
{
    public abstract class IReadWriteStepRecordHandler<t_container, t_step> : IStepRecordHandler<t_container, t_step> 
        where t_container : IStepContainer<t_step>, new()
        where t_step : IStep, new()
    {
        protected abstract void WriteRecord(float deltaTime);
        protected abstract void ReadRecord();

        public override bool Write
        {
            get => _write;
            set
            {
                _write = value;
                base.Write = value;
            }
        }
        /// <summary>
        /// Handlers start out in recording mode.
        /// </summary>
        private bool _write = true;

        public IReadWriteStepRecordHandler(int maxNbFrame): base(maxNbFrame)
        {
        }

        public override bool Execute(float deltaTime)
        {
            if(Write)
            {
                WriteRecord(deltaTime);

                // Time moves only while recording, so it equals the sum of the written deltas.
                Time += deltaTime;
            }
            else
            {
               ReadRecord();
            }

            return true; 
        }
    }
}
