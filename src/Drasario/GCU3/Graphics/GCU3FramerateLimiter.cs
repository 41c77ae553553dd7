/*
 * Applies the frame cap from the active quality settings to Unity's global frame pacing. On Start
 * it subscribes to the quality manager's tag changes and applies the settings once right away.
 * Each later tag change fetches the quality object again and reapplies it. When VSync is
 * requested, it picks the highest refresh rate the screen lists and looks for a vSyncCount divider
 * that lands near the target. If none fits, it falls back to an unsynced targetFrameRate cap and
 * logs a warning.
 */
using UnityEngine;
using Drasario.Common.Quality;
using Drasario.GCU3.Graphics.Quality;
using UnityEngine.Rendering;
using Drasario.Common;
using Drasario.Graphics;

namespace Drasario.GCU3.Graphics {
    public class GCU3FramerateLimiter : MonoBehaviour {
        private GCU3FramerateLimiterQuality _quality = null;

        private void Start() {
            if (QualityManager.HasInstance) {
                QualityManager.Instance.TagsChanged += this.OnQualityManagerTagsChanged;
                // The event only reports later changes, so the current tags are applied here once.
                this.OnQualityManagerTagsChanged();
            }
        }

        private void OnDestroy() {
            this._quality = null;
            if (QualityManager.HasInstance) {
                QualityManager.Instance.TagsChanged -= this.OnQualityManagerTagsChanged;
            }
        }

        private void OnQualityManagerTagsChanged() {
            this._quality = QualityManager.GetQuality<GCU3FramerateLimiterQuality>();

            this.RefreshSettings();
        }

        private void RefreshSettings() {
            // With no quality object, or with it disabled, the global settings keep whatever
            // values they already had.
            if (this._quality == null || !this._quality.Enabled) {
                return;
            }

            if (this._quality.UseVSync) {
                // Clears any explicit cap so that the VSync divider alone paces frames.
                Application.targetFrameRate = -1;
                double screenRefreshRate = 0;
                RefreshRate screenRefreshRateRatio = default(RefreshRate);
                int divider;

                // Keeps the highest refresh rate found across all listed resolutions, along with
                // its exact ratio.
                for (int index = 0; index < Screen.resolutions.Length; ++index) {
                    if (Screen.resolutions[index].refreshRateRatio.value > screenRefreshRate) {
                        screenRefreshRate = Screen.resolutions[index].refreshRateRatio.value;
                        screenRefreshRateRatio = Screen.resolutions[index].refreshRateRatio;
                    }
                }

                if (screenRefreshRate > 0d) {
                    // The mode is switched only when a rate was found; an empty resolution list
                    // leaves the screen as it is.
                    Screen.SetResolution(Screen.width, Screen.height, FullScreenMode.FullScreenWindow, screenRefreshRateRatio);
                }

                // The divider is the refresh rate over the target, rounded and clamped to 1..4.
                // For example, 120 Hz with a 60 FPS target gives 2, and 144 Hz with a 60 FPS
                // target gives 2.4, which rounds to 2.
                divider = Mathf.Clamp(Mathf.RoundToInt((float)(screenRefreshRate / this._quality.TargetFrameRate)), 1, 4);
                // The divider is accepted only if the synced rate is within 1 FPS of the target.
                // 120/2 = 60 passes, while 144/2 = 72 fails and falls through to the unsynced cap.
                if (screenRefreshRate > 0d && Mathf.Abs((float)(screenRefreshRate / divider) - this._quality.TargetFrameRate) < 1f) {
                    QualitySettings.vSyncCount = divider;
                    return;
                }

                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = this._quality.TargetFrameRate;
                IDrasarioLogger.LogWarning<GraphicsLogTag>(this.GetType().Name, string.Format("No clean VSync divider for {0} FPS at {1:0.##} Hz; using an unsynced frame cap.", this._quality.TargetFrameRate, screenRefreshRate));
                return;
            }

            // VSync is not wanted here, so the plain frame cap is used.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = this._quality.TargetFrameRate;
        }
    }
}
