/*
 * Lists five encodings: three- or four-component float or half, and uint.
 */
namespace Drasario.Graphics
{
    public enum ByteEncodeFormat
    {
        Float3,
        Float4,
        Half3,
        Half4,
        Uint
    }
}
