/*
 * Records and replays a ghost's time value as steps. WriteRecord stores the handler's current Time
 * with the frame delta. ReadRecord restores Time from the step at the playback cursor and
 * interpolates toward the next step.
 */
using Drasario.Common.Record;
using UnityEngine;

namespace Drasario.Racing.Ghosts
{
    public class GhostTimeRecordHandler<t_Container> : IReadWriteStepRecordHandler<t_Container, GhostTimeStep>
        where t_Container : IStepContainer<GhostTimeStep>, new()
    {
        public GhostTimeRecordHandler(int maxNbFrame) : base(maxNbFrame)
        {
        }



        protected override void ReadRecord()
        {
            float timeToApply;

            // Ratios 0 and 1 read one step exactly, and any other ratio blends the two, e.g. times
            // 10 and 12 at ratio 0.25 give 10.5.
            if (RatioToNextStep == 0)
            {
                timeToApply = GetStep(CurrentStepIndex).Time;
            }
            else if (RatioToNextStep == 1)
            {
                timeToApply = GetStep(CurrentStepIndex + 1).Time;
            }
            else
            {
                float time0 = GetStep(CurrentStepIndex).Time;
                float time1 = GetStep(CurrentStepIndex + 1).Time;

                timeToApply = Mathf.Lerp(time0, time1, RatioToNextStep);
            }

            Time = timeToApply;
        }

        protected override void WriteRecord(float deltaTime)
        {
            GhostTimeStep currentStep = GetNextFreeStep();

            currentStep.DeltaTime = deltaTime;
            currentStep.Time = Time;

            AddStep(currentStep);
        }
    }
}
