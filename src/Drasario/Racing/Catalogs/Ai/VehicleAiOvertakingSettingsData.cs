/*
 * Holds the overtaking tuning: a distance window for opponents, Time To Collision limits for
 * candidates, targets, starting and safety, and a speed under which an opponent counts as slow. It
 * also holds corridor distances and the nose-to-tail value that ends an overtake. All values are
 * exposed read-only.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  [Serializable]
  public class VehicleAiOvertakingSettingsData
  {
    /// <summary>
    /// The Vector2 stores a range, -5 to 20 m by default, which spans 25 m.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The distance range (m) allowed for the opponents to be candidates")]
    private Vector2 _candidatesPathDistanceRange = new Vector2(-5.0f, 20.0f);
    
    [DtdSerializeField]
    [Tooltip("The maximum Time To Collision that the opponents can have to be considered as an overtaking candidate. (Candidate = opponent that should be checked to know if they can really be overtaken)")]
    private float _maxTtcForOvertakingCandidates = 4.0f;

    /// <summary>
    /// With the defaults, an opponent at a Time To Collision of 3.5 passes the candidate limit of 4
    /// but not the target limit of 3, so it is checked without yet being a target.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The maximum Time To Collision that the opponents can have to be considered as an overtaking target. (Target = opponent that might be overtaken soon)")]
    private float _maxTtcForOvertakingTargets = 3.0f;

    [DtdSerializeField]
    [Tooltip("The maximum velocity (m/s) for an opponent to be considered as slow. Which means that it is urgent to overake.")]
    private float _maxVelocityToBeConsideredSlow = 5.0f;
    
    /// <summary>
    /// Applies to opponents below MaxVelocityToBeConsideredSlow, which is 5 m/s by default.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The minimum distance of the corridor to be considered as valid for the slow opponents.")]
    private float _slowOpponentsMinValidCorridorDistance = 4.0f;

    [DtdSerializeField]
    [Tooltip("The maximum Time To Collision to start overtaking.")]
    private float _maxTtcToStartOvertaking = 3.0f;
    
    [DtdSerializeField]
    [Tooltip("An additional distance (m) to check for the corridor to be valid.")]
    private float _corridorAdditionalDistanceToCheck = 10.0f;

    /// <summary>
    /// The default 0.7 is below every other Time To Collision limit in this class.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("If the Time To Collision is inferior to this value, it is not safe to come closer to the target.")]
    private float _minSafeTtc = 0.7f;

    /// <summary>
    /// Negative by default (-1.0), as the tooltip requires.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The minimum nose to tail to finish the overtaking. Should be negative because the overtaker should be ahead of the overtaken.")]
    private float _minNoseToTailToFinishOvertaking = -1.0f;
    
    public Vector2 CandidatesPathDistanceRange => _candidatesPathDistanceRange;
    public float MaxTtcForOvertakingCandidates => _maxTtcForOvertakingCandidates;
    public float MaxTtcForOvertakingTargets => _maxTtcForOvertakingTargets;
    public float MaxTtcToStartOvertaking => _maxTtcToStartOvertaking;
    public float MaxVelocityToBeConsideredSlow => _maxVelocityToBeConsideredSlow;
    public float SlowOpponentsMinValidCorridorDistance => _slowOpponentsMinValidCorridorDistance;
    public float MinSafeTtc => _minSafeTtc;
    public float CorridorAdditionalDistanceToCheck => _corridorAdditionalDistanceToCheck;
    public float MinNoseToTailToFinishOvertaking => _minNoseToTailToFinishOvertaking;
  }
}
