/*
 * Holds a race's lap count, where 0 means non-looping, and an optional race mode setup that may be
 * null.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class RaceSetup
    {
        public int LapCount => _lapCount;

        public IRaceModeSetup RaceModeSetup => _raceModeSetup;


        [DtdSerializeField]
        private int _lapCount = 0;

        [DtdSerializeField][OptionalModule]
        private IRaceModeSetup _raceModeSetup;
    }
}
