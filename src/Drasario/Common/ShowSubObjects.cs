/*
 * Declares an empty attribute that carries no data, so applying it only marks the target.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    public class ShowSubObjects : System.Attribute
    {
    }
}
