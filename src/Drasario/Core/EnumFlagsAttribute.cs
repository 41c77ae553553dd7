/*
 * Unity field attribute that carries no data, so only its presence on a field can be detected.
 */
using UnityEngine;

namespace Drasario.Core
{
    public class EnumFlagsAttribute : PropertyAttribute
    {
        public EnumFlagsAttribute() { }
    }
}
