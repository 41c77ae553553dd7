// Stand-in for the Unity engine (UnityEngine.SocialPlatforms.IAchievement, IAchievementDescription): not the
// engine; the shapes of an achievement and its description as the platform reports them.
using System;

namespace UnityEngine.SocialPlatforms
{
    public interface IAchievement
    {
        string id { get; set; }
        double percentCompleted { get; set; }
        bool completed { get; }
        bool hidden { get; }
        DateTime lastReportedDate { get; }
        void ReportProgress(Action<bool> callback);
    }

    public interface IAchievementDescription
    {
        string id { get; set; }
        string title { get; }
        string achievedDescription { get; }
        string unachievedDescription { get; }
        Texture2D image { get; }
        bool hidden { get; }
        int points { get; }
    }
}
