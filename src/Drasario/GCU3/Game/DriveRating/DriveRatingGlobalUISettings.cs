/*
 * An empty ScriptableObject type whose assets carry no data.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class DriveRatingGlobalUISettings : ScriptableObject
    { }
}
