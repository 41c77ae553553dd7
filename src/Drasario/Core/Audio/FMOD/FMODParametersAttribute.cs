/*
 * A property attribute that carries the name of another field, passed in as eventFieldName, for
 * use by a property drawer.
 */
using UnityEngine;

namespace Drasario.Core.Audio.FMOD
{
    public class FMODParametersAttribute : PropertyAttribute
    {
        public string FieldName { get; }

        public FMODParametersAttribute(string eventFieldName)
        {
            FieldName = eventFieldName;
        }
    }
}
