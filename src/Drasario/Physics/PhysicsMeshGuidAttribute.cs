/*
 * Empty Unity PropertyAttribute; it declares no members and no behavior.
 */
using System;
using Drasario.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.Physics {
    public class PhysicsMeshGuidAttribute : PropertyAttribute { }
}
