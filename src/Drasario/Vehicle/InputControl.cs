/*
 * Interface with two reset methods, ResetAll and Reset, and no other members.
 */
namespace Drasario.Vehicle
{
    public interface InputControl
    {
        void ResetAll();
        void Reset();
    }
}
