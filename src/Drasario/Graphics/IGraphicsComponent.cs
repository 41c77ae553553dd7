/*
 * Declares the component contract, which extends IResetable, and a Type key built from a name's
 * hash code, used by GraphicsComponent lookups.
 */
using System;
using UnityEngine;

using Drasario.Common;

namespace Drasario.Graphics
{
    public interface IGraphicsComponent : IResetable
    {
        public struct Type
        {
            public int hashCode;
        }

        public static Type CreateType(string name)
        {
            return new Type()
            {
                hashCode = name.GetHashCode()
            };
        }
    }
}
