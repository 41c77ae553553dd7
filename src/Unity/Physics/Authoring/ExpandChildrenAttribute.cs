using UnityEngine;
using Unity.Entities;

namespace Unity.Physics.Authoring
{
    /// <summary>
    /// A PropertyAttribute with no members, so it is usable only as a marker.
    /// </summary>
    sealed class ExpandChildrenAttribute : PropertyAttribute {}
}
