/*
 * Keeps static registries of enabled water zones, split into rect and infinite lists, plus a
 * duplicate-free list of the materials those zones use, so that other code can enumerate them.
 * Zones register in OnEnable and unregister in OnDisable, which also runs in edit mode through
 * ExecuteInEditMode. A material stays listed while any enabled zone still references it. SetType
 * moves an enabled zone between the lists so that its list membership keeps matching Type.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

namespace Drasario.GCU3.Graphics.Water
{
	[ExecuteInEditMode]
	public class GCU3WaterZone : MonoBehaviour
	{
		public enum WaterType
		{
			Rect,
			Infinite
		}

		public static List<GCU3WaterZone> InstancesRect;
		public static List<GCU3WaterZone> InstancesInfinite;
		public static List<GCU3WaterMaterial> InstancesMaterials;
		
		[SerializeField]
		public WaterType Type;

		[SerializeField]
		public Rect Bounds = new()
		{
			width = 2.0f, height = 2.0f, center = Vector2.zero
		};

		[SerializeField]
		public RenderingLayerMask RenderingLayer = RenderingLayerMask.defaultRenderingLayerMask;

		[SerializeField]
		public GCU3WaterMaterial WaterMaterial;

		private void OnEnable()
		{
			// The static lists are created lazily by the first zone that is enabled, so they stay
			// null until then.
			InstancesInfinite ??= new List<GCU3WaterZone>();
			InstancesRect     ??= new List<GCU3WaterZone>();
			InstancesMaterials ??= new List<GCU3WaterMaterial>();

			if (Type == WaterType.Rect)
			{
				InstancesRect.Add(this);
			}
			else
			{
				InstancesInfinite.Add(this);
			}

			// The Contains check keeps a single entry per material even when several zones share
			// it.
			if (WaterMaterial != null && !InstancesMaterials.Contains(WaterMaterial))
			{
				InstancesMaterials.Add(WaterMaterial);
			}
		}
		
		private void OnDisable()
		{
			// Removal follows the current Type, so Type must be changed through SetType while
			// enabled; assigning the field directly would leave the zone in the wrong list.
			if (Type == WaterType.Rect)
			{
				InstancesRect.Remove(this);
			}
			else
			{
				InstancesInfinite.Remove(this);
			}

			// The material is removed only when no other enabled zone still uses it.
			if (WaterMaterial != null && !InstancesRect.Exists(z => z.WaterMaterial == WaterMaterial) && !InstancesInfinite.Exists(z => z.WaterMaterial == WaterMaterial))
			{
				InstancesMaterials.Remove(WaterMaterial);
			}
		}

		public void SetType(WaterType type)
		{
			// A disabled zone is in neither list, so only the field changes, and OnEnable files
			// the zone under the new type later.
			if (Type != type && isActiveAndEnabled)
			{
				if (Type == WaterType.Rect)
				{
					InstancesRect.Remove(this);
					InstancesInfinite.Add(this);
				}
				else
				{
					InstancesInfinite.Remove(this);
					InstancesRect.Add(this);
				}
			}

			Type = type;
		}
	}
}
