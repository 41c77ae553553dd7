/*
 * Callback signature that consumes one float value and returns nothing.
 */
namespace Drasario.Common
{
    public delegate void WriteFloatDelegate(float value);
}
