/*
 * A PropertyAttribute with no members, so it is usable only as a marker.
 */
using UnityEngine;

namespace Unity.Physics.Authoring
{
    sealed class EnumFlagsAttribute : PropertyAttribute {}
}
