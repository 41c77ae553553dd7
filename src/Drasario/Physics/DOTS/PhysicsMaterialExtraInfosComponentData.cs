/*
 * Keeps a physics material extra-info blob on an entity and reads its GUID straight from that
 * blob.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Physics.DOTS
{
    public struct PhysicsMaterialExtraInfosComponentData : IComponentData, IQueryTypeParameter, IEquatable<PhysicsMaterialExtraInfosComponentData>
    {
	    /// <summary>
	    /// Never assigned, so it holds the default value with a default blob.
	    /// </summary>
	    public static readonly PhysicsMaterialExtraInfosComponentData NULL;
	    
	    public PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob;

	    public Guid PhysicsMaterialExtraInfosGUID => PhysicsMaterialExtraInfosBlob.GUID;

	    public void Init(PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob)
        {
            PhysicsMaterialExtraInfosBlob = physicsMaterialExtraInfosBlob;
        }
        
        /// <summary>
        /// Explicit interface implementation, so only calls made through IEquatable reach it; two
        /// components are equal when their blobs compare equal.
        /// </summary>
        bool IEquatable<PhysicsMaterialExtraInfosComponentData>.Equals(PhysicsMaterialExtraInfosComponentData other)
        {
	        if (!PhysicsMaterialExtraInfosBlob.Equals(other.PhysicsMaterialExtraInfosBlob))
	        {
		        return false;
	        }

	        return true;
        }
        
        public override int GetHashCode()
        {
	        return base.GetHashCode();
        }
    }
}
