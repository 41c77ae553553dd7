/*
 * Declares an empty class that has only a parameterless constructor.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core
{
    public class Volume
    {
        public Volume()
        {
        }
    }
}
