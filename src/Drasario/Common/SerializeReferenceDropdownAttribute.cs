/*
 * Marker PropertyAttribute with no data; its constructor only calls the base.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class SerializeReferenceDropdownAttribute : PropertyAttribute
    {
        public SerializeReferenceDropdownAttribute() :
        base()
        {
        }
    }
}
