/*
 * Unity field attribute holding one target type, set once by its constructor and read back through
 * LinkTargetType.
 */
using System;
using UnityEngine;

namespace Drasario.GCA.Catalogs
{
    public class AddressableReferenceTypeAttribute : PropertyAttribute
    {
        private readonly Type _linkTargetType;

        public Type LinkTargetType => _linkTargetType;

        public AddressableReferenceTypeAttribute(Type targetType)
        {
            _linkTargetType = targetType;
        }
    }
}
