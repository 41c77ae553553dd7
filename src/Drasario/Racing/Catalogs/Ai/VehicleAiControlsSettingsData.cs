/*
 * Holds the AI's base reaction time as a serialized, read-only value that defaults to zero and is
 * copied into the controls blob.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  [Serializable]
  public class VehicleAiControlsSettingsData
  {
    [DtdSerializeField]
    [Tooltip("The base reaction time of the AI")]
    private float _reactionTime;

    public float ReactionTime => _reactionTime;
  }
}
