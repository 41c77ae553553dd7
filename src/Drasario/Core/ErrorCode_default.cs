/*
 * Adds no members of its own to IErrorCode and gives a concrete instance with no extra data.
 */
namespace Drasario.Core
{
    public class ErrorCode_default : IErrorCode
    {
    }
}
