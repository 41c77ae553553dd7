/*
 * Static hub that turns Unity's per-context and per-camera render callbacks into begin/end frame
 * and begin/end camera events for subscribers, all of which share one CommandBuffer. Connect runs
 * at load, hooks NewFrame into the player loop's Update step and calls Initialize, which
 * subscribes to RenderPipelineManager and creates the buffer. NewFrame clears the per-frame flags,
 * so frame listeners fire at most once per Update even when several contexts render. After each
 * event, whatever listeners recorded into the buffer is executed on the context and the buffer is
 * cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.PlayerLoop;

namespace Drasario.Graphics
{
    [ExecuteInEditMode]
    public static class DrasarioRenderPipelineEvent
    {
        private static event Action<ScriptableRenderContext, CommandBuffer, List<Camera>> _beginFrame;
        private static event Action<ScriptableRenderContext, CommandBuffer, List<Camera>> _endFrame;

        private static event Action<ScriptableRenderContext, CommandBuffer, Camera> _beginCamera;
        private static event Action<ScriptableRenderContext, CommandBuffer, Camera> _endCamera;

        public enum Type
        {
            Begin = 0,
            End = 1
        }

        /// <summary>
        /// Shared by every listener. A non-null value also marks that Initialize has already
        /// subscribed.
        /// </summary>
        private static CommandBuffer _cmdBuffer = null;

        /// <summary>
        /// Starts true so that the first begin does not emit an end for a frame that never began.
        /// Each begin sets it to false and each end sets it to true.
        /// </summary>
        private static bool _lastEndFrameWasCalled = true;

        private static bool _hasFrameBegun = false;

        private static bool _hasFrameEnded = false;

        /// <summary>
        /// Incremented once per begin-frame dispatch. As a uint in an unchecked context, it wraps
        /// to 0 after uint.MaxValue.
        /// </summary>
        private static uint _frameIndex = 0;

        public static uint FrameIndex
        {
            get { return _frameIndex; }
        }

        public static void AttachFrameEvent(Action<ScriptableRenderContext, CommandBuffer, List<Camera>> action, Type type)
        {
            // A Type value other than Begin or End matches neither case and does nothing.
            switch (type)
            {
                case Type.Begin:
                    // Removing before adding keeps a handler attached only once even if it is
                    // attached repeatedly; removing a handler that is not attached leaves the
                    // event unchanged.
                    _beginFrame -= action;
                    _beginFrame += action;
                    break;
                case Type.End:
                    _endFrame -= action;
                    _endFrame += action;
                    break;
            }
        }

        public static void AttachCameraEvent(Action<ScriptableRenderContext, CommandBuffer, Camera> action, Type type)
        {
            switch (type)
            {
                case Type.Begin:
                    _beginCamera -= action;
                    _beginCamera += action;
                    break;
                case Type.End:
                    _endCamera -= action;
                    _endCamera += action;
                    break;
            }
        }

        public static void DetachFrameEvent(Action<ScriptableRenderContext, CommandBuffer, List<Camera>> action, Type type)
        {
            switch (type)
            {
                case Type.Begin:
                    _beginFrame -= action;
                    break;
                case Type.End:
                    _endFrame -= action;
                    break;
            }
        }

        public static void DetachCameraEvent(Action<ScriptableRenderContext, CommandBuffer, Camera> action, Type type)
        {
            switch (type)
            {
                case Type.Begin:
                    _beginCamera -= action;
                    break;
                case Type.End:
                    _endCamera -= action;
                    break;
            }
        }

        private static void Initialize()
        {
            // Only the first call subscribes. Each subscription is removed first so that no
            // handler is registered twice.
            if (_cmdBuffer == null)
            {
                RenderPipelineManager.beginContextRendering -= OnBeginFrame;
                RenderPipelineManager.beginContextRendering += OnBeginFrame;

                RenderPipelineManager.endContextRendering -= OnEndFrame;
                RenderPipelineManager.endContextRendering += OnEndFrame;

                RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
                RenderPipelineManager.beginCameraRendering += OnBeginCamera;

                RenderPipelineManager.endCameraRendering -= OnEndCamera;
                RenderPipelineManager.endCameraRendering += OnEndCamera;

                _cmdBuffer = new CommandBuffer { name = "DrasarioRenderPipelineEvent" };
            }
        }
        /// <summary>
        /// Runs once when the runtime loads, before the splash screen.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void Connect()
        {
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                if (loop.subSystemList[i].type == typeof(UnityEngine.PlayerLoop.Update))
                {
                    // Unsubscribing first avoids adding NewFrame twice if Connect runs again. Only
                    // the first Update subsystem found is patched.
                    loop.subSystemList[i].updateDelegate -= NewFrame;
                    loop.subSystemList[i].updateDelegate += NewFrame;
                    break;
                }
            }
            PlayerLoop.SetPlayerLoop(loop);

            Application.quitting += Disconnect;

            Initialize();
        }

        private static void Disconnect()
        {
            Application.quitting -= Disconnect;

            var loop = PlayerLoop.GetCurrentPlayerLoop();
            // Removes NewFrame from every Update subsystem. The RenderPipelineManager
            // subscriptions and the command buffer stay in place.
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                if (loop.subSystemList[i].type == typeof(UnityEngine.PlayerLoop.Update))
                    loop.subSystemList[i].updateDelegate -= NewFrame;
            }
            PlayerLoop.SetPlayerLoop(loop);
        }

        private static void NewFrame()
        {
            _hasFrameBegun = false;
            _hasFrameEnded = false;
        }

        /// <summary>
        /// Lets a quality change start a new frame, so the next context render fires begin again
        /// even within the same Update.
        /// </summary>
        public static void OnQualityChanged()
        {
            NewFrame();
        }

        private static void OnBeginFrame(ScriptableRenderContext context, List<Camera> cameras)
        {
            // With no begin listeners nothing runs: the frame is not marked as begun and
            // FrameIndex does not advance.
            if (_cmdBuffer == null || _beginFrame == null)
                return;

            if (!_hasFrameBegun)
            {
                // A previous begin whose end was filtered out in OnEndFrame is closed here first,
                // so end listeners see every begin paired. The commands they record run in the
                // same execute as the begin commands below, with no Submit.
                if (!_lastEndFrameWasCalled)
                {
                    _endFrame?.Invoke(context, _cmdBuffer, cameras);
                }

                _lastEndFrameWasCalled = false;

                _beginFrame?.Invoke(context, _cmdBuffer, cameras);

                context.ExecuteCommandBuffer(_cmdBuffer);
                _cmdBuffer.Clear();

                _hasFrameBegun = true;
                ++_frameIndex;
            }
        }

        private static void OnEndFrame(ScriptableRenderContext context, List<Camera> cameras)
        {
            // End fires once per frame and only after an unpaired begin. It fires only for a
            // context with no cameras or one whose first camera passes GraphicsHelper's game and
            // 3D checks. Any other context leaves the frame open.
            if (!_hasFrameEnded && _cmdBuffer != null && _endFrame != null &&
                ((cameras.Count > 0 && cameras[0] != null && GraphicsHelper.IsGameCamera(cameras[0]) && GraphicsHelper.Is3DCamera(cameras[0])) || cameras.Count == 0) && !_lastEndFrameWasCalled)
            {
                _endFrame?.Invoke(context, _cmdBuffer, cameras);

                context.ExecuteCommandBuffer(_cmdBuffer);
                _cmdBuffer.Clear();
                // Sends the work scheduled on the context for execution before the flags mark the
                // frame as closed.
                context.Submit();

                _hasFrameEnded = true;
                _lastEndFrameWasCalled = true;
            }
        }

        private static void OnBeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Camera events have no per-frame flags and fire for every camera rendered.
            if (_cmdBuffer != null && _beginCamera != null)
            {
                _beginCamera?.Invoke(context, _cmdBuffer, camera);

                context.ExecuteCommandBuffer(_cmdBuffer);
                _cmdBuffer.Clear();
            }
        }

        private static void OnEndCamera(ScriptableRenderContext context, Camera camera)
        {
            if (_cmdBuffer != null && _endCamera != null)
            {
                _endCamera?.Invoke(context, _cmdBuffer, camera);

                context.ExecuteCommandBuffer(_cmdBuffer);
                _cmdBuffer.Clear();
            }
        }
    }
}
