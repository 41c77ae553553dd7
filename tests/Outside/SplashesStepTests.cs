/*
 * Runs the splash boot step end to end. It builds a canvas prefab by hand and registers one clip
 * with Addressables while leaving a second unregistered. It then drives the engine until the
 * step's task finishes and checks the step's outcome: it is done, the splashes-viewed preference
 * is set, the clip handle is released and the canvas is gone.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.CoreUI;
using Drasario.Game.Boot;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// The splashes boot step: its canvas loads the configured clips (a blank placeholder for the
    /// art this machine has, nothing for a missing one), plays them through, marks the splashes
    /// viewed and is destroyed, and the step ends.
    /// </summary>
    [Collection("Engine")]
    public class SplashesStepTests
    {
        /// <summary>
        /// These two keys are only asset references: the first is registered below with a blank
        /// VideoClip, and the second is never registered, so its load finds nothing.
        /// </summary>
        private const string BlankClipGuid = "0b6e2a52-6a4f-4bb4-9d8c-5b8f0a1f2c11";
        private const string MissingClipGuid = "7d1f0c3e-2b9a-4e55-8c1d-3a6f5e4b2c90";

        /// <summary>
        /// Writes a private instance field by reflection. GetField returns null for a wrong name,
        /// so a renamed field makes SetValue throw a NullReferenceException.
        /// </summary>
        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static GameObject CanvasPrefab()
        {
            // Under the root, a video child holds a VideoPlayer wrapped by a UIVideoPlayer, and
            // two image children hold a RawImage and an Image. All three are wired into the
            // canvas's private fields.
            return Engine.CreatePrefab("SplashCanvas", root =>
            {
                GameObject video = Engine.CreatePrefab("Video");
                video.transform.SetParent(root.transform);
                VideoPlayer player = video.AddComponent<VideoPlayer>();
                UIVideoPlayer uiPlayer = video.AddComponent<UIVideoPlayer>();
                Set(uiPlayer, "_videoPlayer", player);

                GameObject videoImage = Engine.CreatePrefab("VideoImage");
                videoImage.transform.SetParent(root.transform);
                GameObject image = Engine.CreatePrefab("Image");
                image.transform.SetParent(root.transform);

                SplashScreenSequenceCanvas canvas = root.AddComponent<SplashScreenSequenceCanvas>();
                Set(canvas, "_videoPlayer", uiPlayer);
                Set(canvas, "_videoImage", videoImage.AddComponent<RawImage>());
                Set(canvas, "_image", image.AddComponent<Image>());
            });
        }

        [Fact]
        public void SplashesPlayThroughAndTheStepEnds()
        {
            // Clears engine objects, preferences and the asset registry, so a splash-viewed flag
            // or a registered asset from an earlier test cannot change the outcome.
            Engine.Reset();
            PlayerPrefs.DeleteAll();
            Addressables.ClearRegistry();
            Addressables.RegisterAsset(BlankClipGuid, new VideoClip());

            var parameters = ScriptableObject.CreateInstance<SplashesStepParameters>();
            var clips = new List<SplashVideoAndAudio>
            {
                new SplashVideoAndAudio { VideoAsset = new AssetReference(BlankClipGuid) },
                new SplashVideoAndAudio { VideoAsset = new AssetReference(MissingClipGuid) },
            };
            Set(parameters, "_splashScreenSequenceCanvas", CanvasPrefab().GetComponent<SplashScreenSequenceCanvas>());
            Set(parameters, "_splashVideoList", clips);

            var step = new SplashesStep(parameters);
            Task process = step.Process();

            // Steps the engine until the task completes, with a bound of 200. A false result means
            // the sequence stalled, for example on the unregistered clip.
            Assert.True(Engine.RunUntil(() => process.IsCompleted, 200));
            Assert.Null(process.Exception);
            Assert.True(step.IsDone);
            Assert.Equal(1, PlayerPrefs.GetInt("SPLASH_VIEWED"));
            // An invalid reference after the step shows that the handle loaded for the first clip
            // was released.
            Assert.False(clips[0].VideoAsset.IsValid());
            // The canvas's destruction takes effect only after one more frame, so the search for
            // it comes after this extra frame.
            Engine.RunFrame();
            Assert.Null(Object.FindObjectOfType<SplashScreenSequenceCanvas>());
        }
    }
}
