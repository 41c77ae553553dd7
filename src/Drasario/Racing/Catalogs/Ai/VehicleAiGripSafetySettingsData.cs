/*
 * Holds a switch that turns off every grip safety mechanism, false by default, and a
 * GripSafetyData value built from 15.0 and 0.7. Both are copied into the grip safety blob.
 */
using System;
using Drasario.Ai.DOTS;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  [Serializable]
  public class VehicleAiGripSafetySettingsData
  {
    [DtdSerializeField]
    [Tooltip("True to disable all the grip safety mecanisms.")]
    private bool _disableGripSafety = false;

    [DtdSerializeField]
    private GripSafetyData _gripSafetyData = new GripSafetyData(15.0f, 0.7f);

    public bool DisableGripSafety => _disableGripSafety;
    public GripSafetyData GripSafetyData => _gripSafetyData;
  }
}
