// Stand-in for the Unity engine (UnityEngine.PlayerLoop.*): not the engine; the marker types of the player loop's
// phases and steps (the stand-in runs the script steps; the others do nothing unless a stand-in area hooks them).
namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
        public struct WaitForLastPresentationAndUpdateTime { }
    }

    public struct Initialization
    {
        public struct ProfilerStartFrame { }
        public struct UpdateCameraMotionVectors { }
        public struct DirectorSampleTime { }
        public struct AsyncUploadTimeSlicedUpdate { }
        public struct SynchronizeState { }
        public struct SynchronizeInputs { }
        public struct XREarlyUpdate { }
        public struct PlayerUpdateTime { }
    }

    public struct EarlyUpdate
    {
        public struct PollPlayerConnection { }
        public struct GpuTimestamp { }
        public struct AnalyticsCoreStatsUpdate { }
        public struct UnityWebRequestUpdate { }
        public struct ProcessMouseInWindow { }
        public struct ClearIntermediateRenderers { }
        public struct ClearLines { }
        public struct PresentBeforeUpdate { }
        public struct ResetFrameStatsAfterPresent { }
        public struct UpdateAsyncReadbackManager { }
        public struct UpdateStreamingManager { }
        public struct UpdateTextureStreamingManager { }
        public struct UpdatePreloading { }
        public struct RendererNotifyInvisible { }
        public struct PlayerCleanupCachedData { }
        public struct UpdateMainGameViewRect { }
        public struct UpdateCanvasRectTransform { }
        public struct XRUpdate { }
        public struct UpdateInputManager { }
        public struct ProcessRemoteInput { }
        public struct ScriptRunDelayedStartupFrame { }
        public struct UpdateKinect { }
        public struct DeliverIosPlatformEvents { }
        public struct ARCoreUpdate { }
        public struct DispatchEventQueueEvents { }
        public struct PhysicsResetInterpolatedTransformPosition { }
        public struct SpriteAtlasManagerUpdate { }
        public struct PerformanceAnalyticsUpdate { }
    }

    public struct FixedUpdate
    {
        public struct ClearLines { }
        public struct NewInputFixedUpdate { }
        public struct DirectorFixedSampleTime { }
        public struct AudioFixedUpdate { }
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct DirectorFixedUpdate { }
        public struct LegacyFixedAnimationUpdate { }
        public struct XRFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct Physics2DFixedUpdate { }
        public struct PhysicsClothFixedUpdate { }
        public struct DirectorFixedUpdatePostPhysics { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }

    public struct PreUpdate
    {
        public struct PhysicsUpdate { }
        public struct Physics2DUpdate { }
        public struct PhysicsClothUpdate { }
        public struct CheckTexFieldInput { }
        public struct IMGUISendQueuedEvents { }
        public struct NewInputUpdate { }
        public struct SendMouseEvents { }
        public struct AIUpdate { }
        public struct WindUpdate { }
        public struct UpdateVideo { }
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
        public struct Physics2DLateUpdate { }
        public struct PhysicsLateUpdate { }
        public struct AIUpdatePostScript { }
        public struct DirectorUpdateAnimationBegin { }
        public struct LegacyAnimationUpdate { }
        public struct DirectorUpdateAnimationEnd { }
        public struct DirectorDeferredEvaluate { }
        public struct UIElementsUpdatePanels { }
        public struct ConstraintManagerUpdate { }
        public struct ParticleSystemBeginUpdateAll { }
        public struct ScriptRunBehaviourLateUpdate { }
    }

    public struct PostLateUpdate
    {
        public struct PlayerSendFrameStarted { }
        public struct DirectorLateUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct PhysicsSkinnedClothBeginUpdate { }
        public struct UpdateRectTransform { }
        public struct PlayerUpdateCanvases { }
        public struct UpdateAudio { }
        public struct VFXUpdate { }
        public struct ParticleSystemEndUpdateAll { }
        public struct UpdateCustomRenderTextures { }
        public struct XRPostLateUpdate { }
        public struct UpdateAllRenderers { }
        public struct UpdateLightProbeProxyVolumes { }
        public struct EnlightenRuntimeUpdate { }
        public struct UpdateAllSkinnedMeshes { }
        public struct ProcessWebSendMessages { }
        public struct SortingGroupsUpdate { }
        public struct UpdateVideoTextures { }
        public struct UpdateVideo { }
        public struct DirectorRenderImage { }
        public struct PlayerEmitCanvasGeometry { }
        public struct PhysicsSkinnedClothFinishUpdate { }
        public struct FinishFrameRendering { }
        public struct BatchModeUpdate { }
        public struct PlayerSendFrameComplete { }
        public struct UpdateCaptureScreenshot { }
        public struct PresentAfterDraw { }
        public struct ClearImmediateRenderers { }
        public struct PlayerSendFramePostPresent { }
        public struct UpdateResolution { }
        public struct InputEndFrame { }
        public struct TriggerEndOfFrameCallbacks { }
        public struct GUIClearEvents { }
        public struct ShaderHandleErrors { }
        public struct ResetInputAxis { }
        public struct ThreadedLoadingDebug { }
        public struct ProfilerSynchronizeStats { }
        public struct MemoryFrameMaintenance { }
        public struct ExecuteGameCenterCallbacks { }
        public struct XRPreEndFrame { }
        public struct ProfilerEndFrame { }
        public struct GraphicsWarmupPreloadedShaders { }
    }
}
