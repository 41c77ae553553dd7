/*
 * Attribute for classes only that stores a single name, passed to the constructor and readonly
 * afterwards.
 */
using System;
using UnityEngine;

namespace Drasario.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SerializeReferenceDropdownNameAttribute : PropertyAttribute
    {
        public readonly string Name;

        public SerializeReferenceDropdownNameAttribute(string name)
        {
            this.Name = name;
        }
    }
}
