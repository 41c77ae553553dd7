/*
 * Declares an empty parameter type for the test time-gap module.
 */
namespace Drasario.GCU3.UI
{
    public class TestCheckpointARTimeGapParameters : ICheckpointARTimeGapParameters
    {
        
    }
}
