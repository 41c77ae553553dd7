// Stand-in for the Unity engine (UnityEngine.PlayerLoop.*): not the engine; the marker types of the player loop's
// phases and of the steps that something names (the stand-in runs the script steps; the others do nothing unless a
// stand-in area hooks them).
namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
    }

    public struct Initialization
    {
        public struct PlayerUpdateTime { }
    }

    public struct EarlyUpdate
    {
        public struct UpdatePreloading { }
    }

    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }

    public struct PreUpdate
    {
        public struct NewInputUpdate { }
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct ScriptRunDelayedTasks { }
        public struct DirectorUpdate { }
    }

    public struct PreLateUpdate
    {
        public struct LegacyAnimationUpdate { }
        public struct DirectorUpdateAnimationEnd { }
        public struct ScriptRunBehaviourLateUpdate { }
    }

    public struct PostLateUpdate
    {
        public struct PlayerSendFrameStarted { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct PlayerUpdateCanvases { }
        public struct FinishFrameRendering { }
    }
}
