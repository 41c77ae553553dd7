/*
 * Runs feedback processing for one feedback entry per job index. The parameters are pinned so
 * their pointer stays valid for the duration of the call.
 */
namespace Drasario.Graphics.StreamingVirtualTextures
{
    public partial struct StreamingVirtualTextureProcessFeedbackWork
    {
        public partial struct Job
        {
            /// <summary>
            /// One work item per feedback entry.
            /// </summary>
            public unsafe void Execute(int index)
            {
                fixed (JobParams* jobParams = &parameters)
                {
                    ProcessFeedbackDataMulti(jobParams, works, feedbackDatas, (uint)index);
                }
            }
        }
    }
}
