using System;
using UnityEngine;

namespace Drasario.StoreAchievement
{
    /// <summary>
    /// Marks a serialized GUID as the game's identifier of an achievement.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StoreAchievementIdAttribute : PropertyAttribute
    {
    }

    /// <summary>
    /// Marks a serialized GUID as the game's identifier of a statistic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StoreStatisticIdAttribute : PropertyAttribute
    {
    }
}
