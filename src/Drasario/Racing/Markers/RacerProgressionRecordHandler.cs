/*
 * Record handler that keeps racer progression snapshots in a circular step list. Each write stamps
 * time and delta and then lets RacerProgression fill the rest. Each read hands the step at the
 * cursor back to RacerProgression, with no interpolation.
 */
using Drasario.Common.Record;
using Drasario.Racing.Racer;

namespace Drasario.Racing.Markers
{
    public class RacerProgressionRecordHandler : IReadWriteStepRecordHandler<StepCircularList<RacerProgressionStep>, RacerProgressionStep>
    {
        private RacerProgression _progression;



        public RacerProgressionRecordHandler(int maxNbFrames, RacerProgression progression) : base(maxNbFrames)
        {
            _progression = progression;
        }

        public override void Delete()
        {
            // Releases the progression reference before the base teardown runs.
            _progression = null;

            base.Delete();
        }

        protected override void ReadRecord()
        {
            RacerProgressionStep currentStep = GetStep(CurrentStepIndex);

            _progression.ApplyRewindStep(currentStep);
        }

        protected override void WriteRecord(float deltaTime)
        {
            RacerProgressionStep newStep = GetNextFreeStep();

            newStep.Time = Time;
            newStep.DeltaTime = deltaTime;
            _progression.FillRewindStep(ref newStep);

            AddStep(newStep);
        }
    }
}
