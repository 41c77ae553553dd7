/*
 * Empty attribute type in Microsoft.CodeAnalysis, with no members or logic of its own.
 */
#pragma warning disable

namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
