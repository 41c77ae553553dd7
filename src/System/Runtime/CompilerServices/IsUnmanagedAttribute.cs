/*
 * Empty attribute type in System.Runtime.CompilerServices, with no members or behavior of its own.
 */
#pragma warning disable

namespace System.Runtime.CompilerServices
{
    sealed class IsUnmanagedAttribute : System.Attribute
    {
    }
}
