/*
 * Input control contract with two reset operations, ResetAll and Reset.
 */
namespace Drasario.Common.Inputs
{
    public interface InputControl
    {
        void ResetAll();

        void Reset();
    }
}
