/*
 * Defines the tunables for building an AI path from a racing line and for updating the path's
 * registration, and exposes a settings object that delegates blob creation.
 * VehicleAiRacingLineToPathSettingsData nests two groups. The first covers path requests: node
 * count, node spacing and curvature-driven distance modifiers. The second gives an index and
 * distance window for registration updates. VehicleAiRacingLineToPathSettings keeps an id and a
 * RacingLineToPathRequestSettings object, and forwards ToString, BuildBlob and GetBlobifiableInfo
 * to that object.
 */
using System;
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.Core;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  /// <summary>
  /// Index offsets are counted in nodes and bounded by a distance. The defaults are two nodes back,
  /// five forward and a distance of 1000.
  /// </summary>
  [Serializable]
  public class VehicleAiPathRegistrationUpdateSettingsData
  {
    [DtdSerializeField]
    private int _maxBackwardNodesIndexOffset = 2;
    
    [DtdSerializeField]
    private int _maxForwardNodesIndexOffset = 5;

    [DtdSerializeField]
    private float _maxEligibleDistance = 1000.0f;

    public int MaxBackwardNodesIndexOffset => _maxBackwardNodesIndexOffset;
    public int MaxForwardNodesIndexOffset => _maxForwardNodesIndexOffset;
    public float MaxEligibleDistance => _maxEligibleDistance;
  }
  /// <summary>
  /// With the defaults, node spacing stays between 2 and 25 and is tightened to at most 6 in
  /// curves. Curvature radii from 10 to 200 map onto distance modifiers from 0.35 to 0.6.
  /// </summary>
  [Serializable]
  public class VehicleAiRacingLineToPathRequestSettingsData
  {
    [DtdSerializeField]
    [Tooltip("The maximum number of nodes of the path.")]
    private int _maxNodesCount = 30;
  
    [DtdSerializeField]
    [Tooltip("Minimum distance between two nodes of the path.")]
    private float _minDistanceBetweenNodes = 2.0f;
  
    [DtdSerializeField]
    [Tooltip("Maximum distance between two nodes of the path.")]
    private float _maxDistanceBetweenNodes = 25.0f;
  
    /// <summary>
    /// Negative by default, matching the tooltip's nodes behind the vehicle at start.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The distance between nodes for the nodes behind the AI's position at start.")]
    private float _pathStartDistanceOffset = -10.0f;
  
    [DtdSerializeField]
    [Tooltip("The number of path nodes required behind the AI's vehicle.")]
    private int _nodeCountBehind = 2;
  
    [DtdSerializeField]
    [Tooltip("Maximum distance of the path.")]
    private float _pathMaxDistance = 1000.0f;
  
    /// <summary>
    /// Each range is stored as two separate floats rather than a Vector2, and no check here relates
    /// the min to the max, so editors must keep their order themselves.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The min curvature radius for the distance modifier lerp.")]
    private float _curvatureRadiusRangeMin = 10.0f;
  
    [DtdSerializeField]
    [Tooltip("Maximum curvature radius for the distance modifier lerp.")]
    private float _curvatureRadiusRangeMax = 200;

    [DtdSerializeField]
    [Tooltip("Minimum distance modifier from the curvature radius range.")]
    private float _distanceModifierRangeMin = 0.35f;

    [DtdSerializeField]
    [Tooltip("Maximum distance modifier from the curvature radius range.")]
    private float _distanceModifierRangeMax = 0.6f;
    
    [DtdSerializeField]
    [Tooltip("Maximum distance between nodes in curves.")]
    private float _maxDistanceBetweenNodesInCurves = 6.0f;
    
    [DtdSerializeField]
    [Tooltip("The distance used to compute the curvature radius (tangent and points).")]
    private float _curvatureRadiusComputationDistance = 20.0f;

    public int MaxNodesCount => _maxNodesCount;
    public float MinDistanceBetweenNodes => _minDistanceBetweenNodes;
    public float MaxDistanceBetweenNodes => _maxDistanceBetweenNodes;
    public float PathStartDistanceOffset => _pathStartDistanceOffset;
    public int NodeCountBehind => _nodeCountBehind;
    public float PathMaxDistance => _pathMaxDistance;
    public float CurvatureRadiusRangeMin => _curvatureRadiusRangeMin;
    public float CurvatureRadiusRangeMax => _curvatureRadiusRangeMax;
    public float DistanceModifierRangeMin => _distanceModifierRangeMin;
    public float DistanceModifierRangeMax => _distanceModifierRangeMax;
    public float MaxDistanceBetweenNodesInCurves => _maxDistanceBetweenNodesInCurves;
    public float CurvatureRadiusComputationDistance => _curvatureRadiusComputationDistance;
  }

  [Serializable]
  public class VehicleAiRacingLineToPathSettingsData
  {
    /// <summary>
    /// Both groups start as new instances.
    /// </summary>
    [DtdSerializeField]
    private VehicleAiRacingLineToPathRequestSettingsData _racingLineToPathRequestSettings = new VehicleAiRacingLineToPathRequestSettingsData();
    
    [DtdSerializeField]
    private VehicleAiPathRegistrationUpdateSettingsData _pathRegistrationUpdateSettings = new VehicleAiPathRegistrationUpdateSettingsData();

    public VehicleAiRacingLineToPathRequestSettingsData RacingLineToPathRequestSettings => _racingLineToPathRequestSettings;
    public VehicleAiPathRegistrationUpdateSettingsData PathRegistrationUpdateSettings => _pathRegistrationUpdateSettings;
  }

  [Serializable]
  public class VehicleAiRacingLineToPathSettings: IUnique, IBlobifiableWithInfo<RacingLineToPathParametersBlob>
  {
    /// <summary>
    /// Starts as UniqueId.NeedsRegistration. Unlike the other settings classes, this class takes
    /// its blob info from _data, not from this id.
    /// </summary>
    [DtdSerializeField]
    private UniqueId _uniqueId = UniqueId.NeedsRegistration;
    
    /// <summary>
    /// The held object is of type RacingLineToPathRequestSettings, not one of the data classes
    /// declared above, and every member below forwards to it.
    /// </summary>
    [DtdSerializeField]
    private RacingLineToPathRequestSettings _data = new RacingLineToPathRequestSettings();

    public UniqueId UniqueId => _uniqueId;
    public override string ToString() => _data.ToString();

    /// <summary>
    /// This is a public, implicit interface implementation: the same builder is passed straight on,
    /// so _data constructs the root.
    /// </summary>
    public void BuildBlob(ref BlobBuilder blobBuilder)
    {
      _data.BuildBlob(ref blobBuilder);
    }

    public BlobifiableInfo GetBlobifiableInfo()
    {
      return _data.GetBlobifiableInfo();
    }
  }
}
