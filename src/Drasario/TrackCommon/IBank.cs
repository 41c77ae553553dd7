using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackCommon
{
    /*
     * This component is meant to be used on an empty GameObject, and will store
     * all possibilities of an object (clumps).
     *
     * This component is also meant to store the bounds by itself.
     */
    [AddComponentMenu("TrackCommon/IBank(TrackCommon)")]
    public class IBank : MonoBehaviour


    {
        public List<GameObject> Objects = new List<GameObject>();
        public Vector3 MinPosition = Vector3.zero;
        public Vector3 MaxPosition = Vector3.zero;
        public float RotationMin;
        public float RotationMax;
        public float ScaleMin = 1f;
        public float ScaleMax = 1f;
        /// <summary>
        /// Range limits only the inspector; values set from code are not clamped.
        /// </summary>
        [Range(1, 100)]
        public int Cost = 1;
        [Range(0, 100)]
        public int Importance;
        public int DefaultRepartion = 100;

        /// <summary>
        /// With Unity's float Random.Range both bounds are inclusive, and min equal to max returns
        /// that value.
        /// </summary>
        public float GetRandomRotation()
        {
            return Random.Range(RotationMin, RotationMax);
        }

        public float GetRandomScale()
        {
            return Random.Range(ScaleMin, ScaleMax);
        }

        /// <summary>
        /// Each axis is drawn independently within the box between MinPosition and MaxPosition.
        /// </summary>
        public Vector3 GetRandomPosition()
        {
            float x = Random.Range(MinPosition.x, MaxPosition.x);
            float y = Random.Range(MinPosition.y, MaxPosition.y);
            float z = Random.Range(MinPosition.z, MaxPosition.z);

            return new Vector3(x, y, z);
        }
    }
}
