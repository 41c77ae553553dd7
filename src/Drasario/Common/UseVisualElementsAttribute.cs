using System;

namespace Drasario.Common
{
    /// <summary>
    /// Marks a serializable type whose inspector is drawn with visual elements.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field, Inherited = true)]
    public class UseVisualElementsAttribute : Attribute
    {
    }
}
