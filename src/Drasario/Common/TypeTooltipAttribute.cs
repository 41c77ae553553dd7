/*
 * Tooltip attribute for classes only; it passes the text unchanged to Unity's TooltipAttribute.
 */
using System;
using UnityEngine;

namespace Drasario.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TypeTooltipAttribute : TooltipAttribute
    {
        public TypeTooltipAttribute(string tooltip) : base(tooltip)
        {

        }
    }
}
