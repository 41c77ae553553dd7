namespace Drasario.Common.Record
{
    public interface IStepRecordHandler : IRecordHandler
    {
        bool Write { get; set; }

        /// <summary>
        /// Version is a byte, so it ranges from 0 to 255.
        /// </summary>
        byte Version { get; }

        int CurrentStepIndex { set; get; }

        int StepsCount { set; get; }

        float Time { get; }

        /// <summary>
        /// deltaSteps is relative to the current index and may be negative or positive.
        /// </summary>
        void UpdateCurrentStepIndex(int deltaSteps);

        /// <summary>
        /// Clear steps but does not reset the index.
        /// To be used after stopping the message handler.
        /// </summary>
        void ClearSteps();

        /// <summary>
        /// Sets the current index based on the passed in absolute time (not the current step time).
        /// This depends on the step time step of course.
        /// </summary>
        void SetStepIndexAndRatio(float time);

        /// <summary>
        /// Returns the time of the step at the given index.
        /// </summary>
        float GetStepTime(int index);
    }
}
