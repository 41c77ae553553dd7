/*
 * Asset holding one opponent collision mass scale; the Inspector limits it to 0–1, and it defaults
 * to 1.
 */
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    public class OpponentDynamicGlobalSettings : ScriptableObject
    {
        [SerializeField, Range(0f, 1f)]
        private float _opponentCollisionMassScale = 1;

        public float OpponentCollisionMassScale => _opponentCollisionMassScale;
    }
}
