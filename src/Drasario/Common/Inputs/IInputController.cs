/*
 * An input controller whose only required operation is resetting its state.
 */
namespace Drasario.Common.Inputs
{
    public interface IInputController
    {
        void Reset();
    }
}
