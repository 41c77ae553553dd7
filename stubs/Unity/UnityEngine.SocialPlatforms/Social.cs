// Stand-in for the Unity engine's social API (UnityEngine.Social): not the engine; no social platform (Game Center
// or other) is here: the user is not signed in, the achievement lists load empty and every report fails.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
    public static class Social
    {
        public static void LoadAchievementDescriptions(Action<IAchievementDescription[]> callback)
            => callback?.Invoke(Array.Empty<IAchievementDescription>());

        public static void LoadAchievements(Action<IAchievement[]> callback)
            => callback?.Invoke(Array.Empty<IAchievement>());

        public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
            => callback?.Invoke(false);
    }
}
