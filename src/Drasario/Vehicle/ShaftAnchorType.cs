/*
 * Input is 0 and Output is 1, so Count is 2, the number of anchor types.
 */
namespace Drasario.Vehicle
{
    public enum ShaftAnchorType
    {
        Input = 0,
        Output,

        Count,
    }
}
