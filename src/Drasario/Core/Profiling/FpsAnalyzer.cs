/*
 * Shows an on-screen frame-rate readout in one of two panels. Each Update measures real elapsed
 * time and counts frames in one-second windows to get the current FPS. Each window's count goes
 * into a buffer, whose mean the maximized panel shows alongside CPU and GPU frame times and the
 * resolution scale. Awake shows or hides every child object, Start applies the serialized default
 * mode, and ToggleMode switches between the panels.
 */
using TMPro;
using UnityEngine;
using Drasario.Graphics;
using FrameTiming = Drasario.Graphics.FrameTiming;
using Drasario.Common;

namespace Drasario.Core.Profiling
{
    public class FpsAnalyzer : MonoBehaviour
    {
        private enum Mode
        {
            Minimized,
            Maximized
        }

        /// <summary>
        /// Receives one sample per completed one-second window, not one per frame.
        /// </summary>
        private FloatRingBuffer _averageFps = new FloatRingBuffer(30);

        [SerializeField]
        private Mode _defaultMode;

        [Header("Minimized panel")]
        [SerializeField]
        private GameObject _minimizedRoot;

        [SerializeField]
        private TextMeshProUGUI _minimizedCurrentFpsText;

        [Header("Maximized panel")]
        [SerializeField]
        private GameObject _maximizedRoot;

        [SerializeField]
        private TextMeshProUGUI _maximizedText;

        private int _currentFps;

        /// <summary>
        /// This starts at 0, so the first Update measures the whole time since startup.
        /// </summary>
        private float _lastFrameTime;
        /// <summary>
        /// This field holds the seconds accumulated in the current window, and _updateFrames counts
        /// its frames. Both restart once a second has passed.
        /// </summary>
        private float _updateTime; // This variables are used to compute in real time the current frame rate
        private int _updateFrames;

        private Mode _currentMode;
        
        private bool _isDisplayed;

        protected void Awake()
        {
            // As written, ShouldBeDisplayed returns false, so Toggle deactivates every child here.
            _isDisplayed = ShouldBeDisplayed();
            Toggle();

        }

        protected void Start()
        {
            SetMode(_defaultMode);
        }

        protected void OnDestroy()
        {
            
        }

        protected void Update()
        {
            // realtimeSinceStartup ignores Time.timeScale, so the readout stays in real time while
            // the game is slowed or paused.
            var deltaTime = Time.realtimeSinceStartup - _lastFrameTime;
            _lastFrameTime = Time.realtimeSinceStartup;

            UpdateCurrentFps(deltaTime);
            UpdateUI();
        }

        public void ToggleMode()
        {
            // Any mode other than Maximized switches to Maximized.
            Mode newMode = _currentMode == Mode.Maximized ? Mode.Minimized : Mode.Maximized;
            SetMode(newMode);
        }

        private void Toggle()
        {
            // Only direct children are toggled. The analyzer's own GameObject stays active, so
            // Update keeps running.
            var rootTransform = transform;
            for (int i = 0; i < rootTransform.childCount; ++i)
            {
                rootTransform.GetChild(i).gameObject.SetActive(_isDisplayed);
            }
        }

        private void SetMode(Mode mode)
        {
            _currentMode = mode;
            // After this call exactly one of the two roots is active.
            _maximizedRoot.SetActive(_currentMode == Mode.Maximized);
            _minimizedRoot.SetActive(_currentMode == Mode.Minimized);
        }

        private void UpdateCurrentFps(float deltaTime)
        {
            // A gap over 5 s, such as a very long first frame, zeroes the display and starts a
            // fresh window instead of counting one stale frame.
            if (deltaTime > 5.0f)
            {
                _currentFps = 0;
                _updateTime = 0;
                _updateFrames = 0;
                return;
            }

            _updateTime += deltaTime;
            _updateFrames++;

            // Subtracting 1 instead of zeroing carries the overshoot forward: a window reaching
            // 1.02 s leaves 0.02 s in the next one.
            if (_updateTime >= 1.0f)
            {
                // The number of frames in the window is reported as FPS. For example, 60 frames
                // totalling 1.004 s gives 60.
                _currentFps = _updateFrames;
                _updateTime -= 1.0f;
                _updateFrames = 0;

                UpdateAverage(_currentFps);
            }
        }

        private void UpdateAverage(float fps)
        {
            _averageFps.Add(fps);
        }

        private void UpdateUI()
        {
            if (_currentMode == Mode.Maximized)
            {
                UpdateUIMaximized();
            }
            else if (_currentMode == Mode.Minimized)
            {
                UpdateUIMinimized();
            }
            else
            {
                // Reached only for a Mode value other than the two declared ones.
                throw new System.NotImplementedException();
            }
        }

        private void UpdateUIMaximized()
        {
            float cpuTime = FrameTiming.CPUFrameTime;
            float gpuTime = FrameTiming.GPUFrameTime;

            // widthScaleFactor is a fraction, so 0.75 displays as 75.00%.
            float scaleFactor = ScalableBufferManager.widthScaleFactor * 100.0f;

            // SetText fills the numbered placeholders from the arguments, using the format
            // patterns given inside the braces.
            _maximizedText.SetText("{0} FPS\nCPU: {1:00.00}ms, GPU: {2:00.00}ms\nScaling: {3:0.00}%\nAverage: {4:0.00} FPS",
                                   _currentFps,
                                   cpuTime,
                                   gpuTime,
                                   scaleFactor,
                                   _averageFps.Mean);
        }
        private void UpdateUIMinimized()
        {
            _minimizedCurrentFpsText.SetText("{0} FPS", _currentFps);
        }

        private bool ShouldBeDisplayed()
        {
            return false;
        }
    }
}
