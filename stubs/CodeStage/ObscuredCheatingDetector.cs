// Stand-in for the Anti-Cheat Toolkit plug-in (CodeStage.AntiCheat.Detectors.ObscuredCheatingDetector): not the
// toolkit; a plain detector that is off until StartDetection is called and then reports each detection to its
// callback. The obscured values themselves are the game's own code.
using System;

namespace CodeStage.AntiCheat.Detectors
{
    public class ObscuredCheatingDetector
    {
        /// <summary>The running detector, or null when detection was never started.</summary>
        public static ObscuredCheatingDetector Instance { get; private set; }

        public static bool IsRunning => Instance != null && Instance.isRunning;

        /// <summary>Largest difference between a Vector3 component and its plain copy that is not cheating.</summary>
        public float vector3Epsilon = 0.1f;

        /// <summary>Largest difference between a float and its plain copy that is not cheating.</summary>
        public float floatEpsilon = 0.0001f;

        public bool isRunning;

        /// <summary>How many detections were reported since detection started.</summary>
        public int DetectionsCount { get; private set; }

        private Action _onDetected;

        public static ObscuredCheatingDetector StartDetection(Action onDetected = null)
        {
            if (Instance == null) Instance = new ObscuredCheatingDetector();
            Instance._onDetected = onDetected;
            Instance.isRunning = true;
            return Instance;
        }

        public static void StopDetection()
        {
            if (Instance != null) Instance.isRunning = false;
        }

        public void OnCheatingDetected()
        {
            if (!isRunning) return;
            DetectionsCount++;
            _onDetected?.Invoke();
        }
    }
}
