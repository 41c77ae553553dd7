/*
 * An IResult whose IsSuccess always returns true.
 */
namespace Drasario.Core
{
    public class Result_default : IResult
    {
        public bool IsSuccess()
        {
            return true;
        }
    }
}
