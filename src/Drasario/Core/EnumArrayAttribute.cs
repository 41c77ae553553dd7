/*
 * Unity field attribute that stores one enum type, fixed when the attribute is constructed.
 */
using System;
using UnityEngine;

namespace Drasario.Core
{
    public class EnumArrayAttribute : PropertyAttribute
    {
        public readonly Type _enumType;

        public EnumArrayAttribute(Type enumType)
        {
            _enumType = enumType;
        }
    }
}
