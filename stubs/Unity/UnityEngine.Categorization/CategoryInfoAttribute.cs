// Stand-in for the Unity engine (UnityEngine.Categorization.CategoryInfoAttribute, ElementInfoAttribute): not the
// engine; markers that group settings in the editor.
using System;

namespace UnityEngine.Categorization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false)]
    public class CategoryInfoAttribute : Attribute
    {
        public int Order { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false)]
    public class ElementInfoAttribute : Attribute
    {
        public int Order { get; set; }
        public string Name { get; set; }
    }
}
