/*
 * Finds what lies under a cursor by turning its screen position into a camera ray and
 * sphere-casting along it, up to 10000 units. GetCursorAimedBuilding starts from the EventSystem's
 * selected object and keeps it when performance-shop permissions forbid selecting, or forbid
 * unselecting while a building is selected. Otherwise it picks the building whose hit point is
 * nearest the free-roam camera. When no building is hit, a wider cast returns the current building
 * only if it is still inside that wider sphere, so holding a selection is easier than gaining one.
 * GetComponentAimedAt casts against layer 7 only, through the current game mode's camera module,
 * and retries once with a second radius.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.EventSystems;


namespace Drasario.GCU3.UI
{
	/// <summary>
	/// Cursor navigator management script.
	/// </summary>
	public static class CursorNavigatorHelper
	{
		/// <summary>
		/// The selectable layer 
		/// </summary>
		private const int INTERACTION_LAYER = 7;

		/// <summary>
		/// The maximum distance of the selection rays.
		/// </summary>
		private const float k_Distance = 10000f;


		/// <summary>
		/// Gets the cursor aimed building.
		/// </summary>
		/// <returns>The cursor aimed building.</returns>
		public static IBuilding GetCursorAimedBuilding(ICursor cursor)
		{
			if (cursor == null)
			{
				return null;
			}

			IBuilding currentBuilding = null;

			// Reads the UI selection, so EventSystem.current must exist; a selected object without
			// an IBuilding leaves currentBuilding null.
			GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
			if (currentSelected != null)
			{
				currentBuilding = currentSelected.GetComponent<IBuilding>();
			}

			PerformanceShopGameMode gameModePS = PerformanceShopGameMode.Current;
			// Without SelectBuildings no cast is made, and the existing selection, possibly null,
			// is returned unchanged.
			if (!gameModePS.HasPermissions(PermissionFlags.SelectBuildings))
			{
				return currentBuilding;
			}

			if (currentBuilding != null && !gameModePS.HasPermissions(PermissionFlags.UnselectBuildings))
			{
				return currentBuilding;
			}

			ClubCamera camera = gameModePS.CameraFreeRoam;
			Vector3 pos = camera.transform.position;
			Ray ray = camera.Camera.ScreenPointToRay(cursor.GetCursorScreenPosition());
			float radius = cursor.SelectionRayRadius;
			// No layer mask is passed, so Unity's default raycast layers apply, unlike the layer-7
			// mask in GetComponentAimedAt.
			RaycastHit[] allSpheresHits = UnityEngine.Physics.SphereCastAll(ray, radius, k_Distance);
			System.Array.Sort(allSpheresHits, delegate (RaycastHit x, RaycastHit y) { return x.distance.CompareTo(y.distance); });

			IBuilding nearestComp = null;
			float distMin = float.MaxValue;
			foreach (RaycastHit hit in allSpheresHits)
			{
				IBuilding comp = hit.collider.gameObject.GetComponent<IBuilding>();
				if (comp != null)
				{
					// Distance is measured from the camera to the contact point; the strict
					// comparison keeps the first of several equally distant buildings.
					float dist = Vector3.Distance(hit.point, pos);
					if (dist < distMin)
					{
						nearestComp = comp;
						distMin = dist;
					}
				}
			}

			if (nearestComp == null)
			{
				// second test but with a larger cone in order to make it easier to leave a building.
				float radiusBigger = cursor.SelectionRayRadiusBigger;
				RaycastHit[] allSpheresHitsBigger = UnityEngine.Physics.SphereCastAll(ray, radiusBigger, k_Distance);
				System.Array.Sort(allSpheresHitsBigger, delegate (RaycastHit x, RaycastHit y) { return x.distance.CompareTo(y.distance); });

				foreach (RaycastHit hit in allSpheresHitsBigger)
				{
					IBuilding comp = hit.collider.gameObject.GetComponent<IBuilding>();
					// Only the already selected building can come out of this wider pass; any
					// other building found here is ignored, and the method then returns null.
					if (comp != null && comp == currentBuilding)
					{
						return comp;
					}
				}
			}
			return nearestComp;
		}

		/// <summary>
		/// Gets the component aimed at, using the selected cursor.
		/// </summary>
		/// <returns>The component aimed at.</returns>
		/// <param name="cursor">Cursor.</param>
		/// <typeparam name="T_Component">The component.</typeparam>
		public static T_Component GetComponentAimedAt<T_Component>(ICursor cursor)
		{
			if (cursor == null)
			{
				return default(T_Component);
			}

			GameModes.CameraHandlerModule cameraModule;
			// The Try result is not checked, so the current game mode must have a
			// CameraHandlerModule.
			GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out cameraModule);

			Ray ray = cameraModule.PrefabInstance.CurrentFreeRoamCamera.Camera.ScreenPointToRay(cursor.GetCursorScreenPosition());
			float radius = cursor.SelectionRayRadius;

			float rayDistance = k_Distance;
			// Bit mask for layer 7, 1 << 7 = 128, so only colliders on that layer are hit.
			int interactionLayer = (1 << INTERACTION_LAYER);
			T_Component target = default(T_Component);

			RaycastHit raycastHit;
			// SphereCast reports only the first hit; if that collider has no T_Component, the
			// second cast below is tried.
			if (UnityEngine.Physics.SphereCast(ray, radius, out raycastHit, rayDistance, interactionLayer))
			{
				T_Component comp = raycastHit.collider.gameObject.GetComponent<T_Component>();
				if (comp != null)
				{
					target = comp;
				}
			}

			if (target == null)
			{
				float radiusBigger = cursor.SelectionRayRadiusCamFar;
				if (UnityEngine.Physics.SphereCast(ray, radiusBigger, out raycastHit, rayDistance, interactionLayer))
				{
					T_Component comp = raycastHit.collider.gameObject.GetComponent<T_Component>();
					if (comp != null)
					{
						target = comp;
					}
				}
			}

			return target;
		}
	}
}
