using System;
using UnityEngine;

namespace Drasario.StoreContent
{
    /// <summary>
    /// Marks a serialized GUID as the DLCGuid of a DLC or consumable of the content store
    /// parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DLCIdentifierGUIDAttribute : PropertyAttribute
    {
    }
}
