/*
 * Asset that supplies the pilot module's prefabs, seat transform name and position offsets: a
 * fixed player prefab, a random pick among opponent prefabs, and a per-vehicle-model offset that
 * the module adds to a global one.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
    [UseVisualElements]
	public sealed class PilotActorModuleSettings : ScriptableObject
	{
        [Serializable]
        [UseVisualElements]
        private sealed class VehiclePilotOffsetPair
        {
            [SerializeField]
            [UniqueIdLinker(typeof(VehicleModel))]
            public UniqueId ModelUniqueId;

            [SerializeField]
            public Vector3 PositionOffset;
        }

        /// <summary>
        /// Searched for among the vehicle's children; if nothing is found, the module seats the
        /// pilot on the vehicle root.
        /// </summary>
        [SerializeField]
		private string _seatTransformName = string.Empty;
		public string SeatTransformName => _seatTransformName;

        [SerializeField]
        private string _pelvisTransformName = string.Empty;
        public string PelvisTransformName => _pelvisTransformName;


        [SerializeField]
        private GameObject _playerPilot = null;

        [SerializeField]
        private List<GameObject> _opponentPilots = null;


        public GameObject PlayerPilotPrefab => _playerPilot;


        /// <summary>
        /// Searched in order, so the first entry for a model wins.
        /// </summary>
        [SerializeField]
        private List<VehiclePilotOffsetPair> _offsets = null;

        public Vector3 GlobalOffset => _globalOffset;

        [SerializeField]
        private Vector3 _globalOffset = new Vector3(0, -0.27f, -0.04f) ;


		/// <summary>
		/// Returns null for a missing or empty list, and in that case the module creates no
		/// opponent pilot.
		/// </summary>
		public GameObject GetRandomOpponentPilotPrefab()
        {
            if (_opponentPilots == null || _opponentPilots.Count <= 0)
            {
				return null;
            }

            // The integer Range excludes its max, so with three prefabs the pick is 0, 1 or 2.
            int random = UnityEngine.Random.Range(0, _opponentPilots.Count);

            return _opponentPilots[random];
        }

        public Vector3 GetPositionOffset(UniqueId modelUniqueId)
        {
			// A missing list gives a zero offset, the same as a model with no entry.
			if(_offsets == null)
			{
				return Vector3.zero;
			}

            foreach (VehiclePilotOffsetPair offset in _offsets)
            {
                if (offset.ModelUniqueId == modelUniqueId)
                {
                    return offset.PositionOffset;
                }
            }

            return Vector3.zero;
        }
    }
}
