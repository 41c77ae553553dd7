using System;

namespace Drasario.Common
{
    /// <summary>
    /// The path under which a type is listed in a selection menu.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public class MenuPathAttribute : Attribute
    {
        public string MenuPath { get; }

        public MenuPathAttribute(string menuPath)
        {
            MenuPath = menuPath;
        }
    }
}
