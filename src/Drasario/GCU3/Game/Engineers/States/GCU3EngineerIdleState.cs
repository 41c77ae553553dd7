/*
 * Waits a random time, then sends the engineer back to ongoing work if it can resume it, or else
 * to any idle activity. Each entry draws a fresh duration between the configured minimum and
 * maximum, and each update subtracts the elapsed time. The state also owns a weighted picker,
 * built once from the configured activity list and exposed through ActivityPicker so usage flags
 * can be drawn from it. Delete disposes the picker.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Drasario.GCU3.Game.Engineers.States
{
  public sealed class GCU3EngineerIdleState : IEngineerFSMState
  {
    #region Activity picker

    public sealed class NextActivityPicker : IDisposable
    {
      /// <summary>
      /// Sum of all weights, computed once in the constructor.
      /// </summary>
      private int _totalWeight;
      private IReadOnlyList<GCU3EngineerIdleStateParameters.WeightedActivity> _weightedActivities;

      public NextActivityPicker(List<GCU3EngineerIdleStateParameters.WeightedActivity> weightedActivities)
      {
        _weightedActivities = weightedActivities;

        _totalWeight = 0;
        if (_weightedActivities != null)
        {
          foreach (var weightActivity in weightedActivities)
          {
            _totalWeight += weightActivity.Weight;
          }
        }
      }

      public void Dispose()
      {
        _weightedActivities = null;
      }

      /// <summary>
      /// Draws an integer in [0, total) and walks the running sum, returning the first activity
      /// whose cumulative weight exceeds the draw. With weights 3 and 1, draws 0 to 2 give the
      /// first entry and 3 gives the second. Zero-weight entries are never chosen, and with a total
      /// of 0 the draw is 0, so no entry exceeds it.
      /// </summary>
      public EngineerPOIUsageFlags WeightedRandom()
      {
        int randValue = UnityEngine.Random.Range(0, _totalWeight);
        int sum = 0;

        if (_weightedActivities != null)
        {
          foreach (var weightedActivity in _weightedActivities)
          {
            sum += weightedActivity.Weight;
            if (randValue < sum)
            {
              return weightedActivity.UsageFlags;
            }
          }
        }

        // Reached when the list is null, has been disposed, or has a total weight of zero.
        return EngineerPOIUsageFlags.Nothing;
      }
    }

    #endregion

    public NextActivityPicker ActivityPicker => _nextActivityPicker;

    private GCU3EngineerIdleStateParameters _parameters;
    private float _remainingDuration;
    private NextActivityPicker _nextActivityPicker;

    public GCU3EngineerIdleState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue)
      : base(engineer, stateId, nextStateId)
    {
      _parameters = engineer.IdleParameters;
      _nextActivityPicker = new(_parameters.WeightedActivities);
    }

    public override void Delete()
    {
      base.Delete();

      _nextActivityPicker.Dispose();
      _nextActivityPicker = null;
      _parameters = null;
    }

    public override void OnEnterState()
    {
      base.OnEnterState();

      // The float overload of Random.Range includes both ends, so the duration can equal either
      // bound.
      _remainingDuration = UnityEngine.Random.Range(_parameters.IdleMinDuration, _parameters.IdleMaxDuration);
    }

    public override void OnUpdate(float deltaTime)
    {
      base.OnUpdate(deltaTime);

      _remainingDuration -= deltaTime;

      if (_remainingDuration <= 0f)
      {
        // Resuming work takes priority over starting a new idle activity.
        if (Engineer.TryResumeOngoingWork())
        {
          return;
        }

        Engineer.GoToAnyIdleActivity();
      }
    }

    public override void OnExitState()
    {
      base.OnExitState();
    }
  }

  [Serializable]
  public class GCU3EngineerIdleStateParameters
  {
    [Serializable]
    public struct WeightedActivity
    {
      [Tooltip("Flags that will restrict which POI are eligible when chosing next activity. Leave \"Nothing\" for idling with no POI involved")]
      [SerializeField]
      private EngineerPOIUsageFlags _usageFlags;
      [Tooltip("Weight, this will add up with other weights to compute next activity")]
      [SerializeField]
      private int _weight;

      public EngineerPOIUsageFlags UsageFlags => _usageFlags;
      public int Weight => _weight;
    }

    [Tooltip("Each time the idle state is entered, a lapse is computed between these values. It represents how much time (in seconds) before idle ends")]
    [SerializeField, Drasario.Core.MinMax(0f, 600f)]
    private Vector2 _idleDuration = new Vector2(8f, 60f);
    [Tooltip("Each time a next activity gets picked, these will be weighted")]
    [SerializeField]
    private List<WeightedActivity> _weightedActivities;

    public float IdleMinDuration => _idleDuration.x;
    public float IdleMaxDuration => _idleDuration.y;
    public List<WeightedActivity> WeightedActivities => _weightedActivities;
  }
}
