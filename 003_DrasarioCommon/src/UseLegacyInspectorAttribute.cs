using System;

namespace Drasario.Common
{
    /// <summary>
    /// Marks a type whose inspector is drawn the legacy way rather than with visual elements.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public class UseLegacyInspectorAttribute : Attribute
    {
    }
}
