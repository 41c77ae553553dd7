/*
 * Empty marker type used as the logger tag for library export messages.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class SerializableLibraryTag : ILoggerTag
    {
    }
}
