/*
 * Parameterless callback signature that produces a single float value.
 */
namespace Drasario.Common
{
    public delegate float ReadFloatDelegate();
}
