// Stand-in for the Anti-Cheat Toolkit plug-in (CodeStage.AntiCheat.Detectors.ObscuredCheatingDetector): not the
// toolkit; no game file starts detection, so the detector never runs (Instance stays null, IsRunning false).
// The obscured values themselves are the game's own code.
namespace CodeStage.AntiCheat.Detectors
{
    public class ObscuredCheatingDetector
    {
        /// <summary>The running detector: null, since detection is never started.</summary>
        public static ObscuredCheatingDetector Instance { get; }

        public static bool IsRunning => Instance != null;

        /// <summary>Largest difference between a Vector3 component and its plain copy that is not cheating.</summary>
        public float vector3Epsilon = 0.1f;

        /// <summary>Largest difference between a float and its plain copy that is not cheating.</summary>
        public float floatEpsilon = 0.0001f;

        /// <summary>Reports a detection: with detection never started there is no callback to tell.</summary>
        public void OnCheatingDetected() { }
    }
}
