/*
 * Unity field attribute holding one target type, supplied at construction and exposed read-only as
 * LinkTargetType.
 */
using System;
using UnityEngine;

namespace Drasario.GCA.Catalogs
{
    public class TypeLinkerAttribute : PropertyAttribute
    {
        private readonly Type _linkTargetType;

        public Type LinkTargetType => _linkTargetType;

        public TypeLinkerAttribute(Type targetType)
        {
            _linkTargetType = targetType;
        }
    }
}
