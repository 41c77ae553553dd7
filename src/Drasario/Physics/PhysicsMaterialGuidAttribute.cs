/*
 * Empty Unity PropertyAttribute with no members or logic of its own.
 */
using System;
using Drasario.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.Physics {
    public class PhysicsMaterialGuidAttribute : PropertyAttribute { }
}
