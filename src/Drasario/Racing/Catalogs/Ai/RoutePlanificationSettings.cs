/*
 * Holds the two settings that decide what counts as a route obstacle on a repulsion heatmap and
 * writes them into an AiRoutePlanificationParametersBlob. The data class keeps a repulsion
 * threshold and a lateral-opponents-only flag. The settings class adds an id and a name, copies
 * both values in BuildBlob, and keys the blob info by the id cast to int.
 */
using System;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  [Serializable]
  public class VehicleAiRoutePlanificationSettingsData
  {
    /// <summary>
    /// Range only limits the inspector slider; it does not clamp values set elsewhere. Defaults to
    /// 1.0.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("Minimum heatmap repulsion ratio to be considered an obstacle.")]
    [Range(0.0f, 1.0f)]
    private float _minRepulsionRatioForObstacles = 1.0f;

    /// <summary>
    /// Defaults to false, so the repulsion threshold method applies unless this is set.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("Indicates which method is used to compute HasRouteObstacle.\nIf true, only heatmap repulsion areas flagged as lateral opponents are considered obstacles (this prevent the use of non-opponent obstacles).\nElse every heatmap area whose repulsion exceed MinRepulsionRatioForObstacles are considered obstacles.")]
    private bool _routeObstaclesAreLateralOpponentsOnly;
    
    public float MinRepulsionRatioForObstacles => _minRepulsionRatioForObstacles;
    public bool RouteObstaclesAreLateralOpponentsOnly => _routeObstaclesAreLateralOpponentsOnly;
  }
  
  [Serializable]
  public class VehicleAiRoutePlanificationSettings: IUnique, IBlobifiableWithInfo<AiRoutePlanificationParametersBlob>
  {
    [DtdSerializeField]
    private UniqueId _uniqueId = UniqueId.NeedsRegistration;

    [DtdSerializeField]
    private string _name = "Route Planification Settings";
    
    [DtdSerializeField]
    private VehicleAiRoutePlanificationSettingsData _data = new VehicleAiRoutePlanificationSettingsData();
    
    public UniqueId UniqueId => _uniqueId;
    public string Name => _name;
    public VehicleAiRoutePlanificationSettingsData Data => _data;
    
    public override string ToString()
    {
      return _name + "[" + UniqueId.ToString() + "]";
    }

    public void BuildBlob(ref BlobBuilder blobBuilder)
    {
      // The names differ across the copy: MinRepulsionRatioForObstacles lands in
      // MinRepulsionRatioConsideredAnObstacle.
      ref AiRoutePlanificationParametersBlob root = ref blobBuilder.ConstructRoot<AiRoutePlanificationParametersBlob>();
      root.MinRepulsionRatioConsideredAnObstacle  = Data.MinRepulsionRatioForObstacles;
      root.RouteObstaclesAreLateralOpponentsOnly = Data.RouteObstaclesAreLateralOpponentsOnly;
    }

    public BlobifiableInfo GetBlobifiableInfo()
    {
      return BlobifiableInfo.CreateBlobifiableInfo<AiRoutePlanificationParametersBlob>((int)_uniqueId, 0);
    }
  }
}
