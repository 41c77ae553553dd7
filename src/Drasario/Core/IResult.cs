/*
 * Result of an operation that reports only whether it succeeded.
 */
namespace Drasario.Core
{
    public interface IResult
    {
        bool IsSuccess();
    }
}
