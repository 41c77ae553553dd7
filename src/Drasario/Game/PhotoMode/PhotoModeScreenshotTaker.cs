/*
 * Renders the assigned camera into an off-screen texture at a configured resolution and saves the
 * result as a PNG under the app's persistent data path. TakeHiResScreenShot builds a timestamped
 * file name and creates the folder when it is missing. It then picks either a standard render or a
 * transparent one. The transparent render draws the scene twice, over black and over white, and
 * recovers per-pixel alpha from the difference. Resolution lives in the width and height fields,
 * which Awake copies into the vector and the ScreenshotResolution setter overwrites. Batch
 * captures are only delegated to listeners of BatchScreenshotEvent.
 */
using System;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeScreenshotTaker : MonoBehaviour
    {
        /// <summary>
        /// The taken screenshot will be stored in the app data folder
        /// </summary>
        private const string SCREENSHOT_FOLDER_PATH = "/PhotoMode/Screenshots";

        /// <summary>
        /// Inspector defaults; Awake copies them into _screenshotResolution.
        /// </summary>
        [SerializeField]
        private int _resWidth = 2550;

        [SerializeField]
        private int _resHeight = 3300;

        /// <summary>
        /// Depth-buffer bits for the standard render only; the transparent path asks for 24
        /// directly.
        /// </summary>
        [SerializeField]
        private int _depth = 24;
        /// <summary>
        /// Must be set through Camera before a shot; with none, TakeHiResScreenShot does nothing.
        /// </summary>
        private UnityEngine.Camera _camera;
        /// <summary>
        /// Mirrors the last visibility that ToggleDisplayHardwareCursor set, so it can flip it.
        /// </summary>
        private bool _isCursorHidden;

        private BatchScreenshotEvent _batchScreenshotEvent = new BatchScreenshotEvent();

        /// <summary>
        /// Selects the transparent capture path in TakeHiResScreenShot.
        /// </summary>
        private bool _transparentScreenshot;

        public bool TransparentScreenshot
        {
            get => _transparentScreenshot;
            set => _transparentScreenshot = value;
        }

        /// <summary>
        /// Zero until Awake fills it from the serialized width and height.
        /// </summary>
        private Vector2Int _screenshotResolution = Vector2Int.zero;

        #region PUBLIC METHODS

        public UnityEngine.Camera Camera
        {
            get => _camera;
            set => _camera = value;
        }

        public BatchScreenshotEvent BatchScreenshotEvent => _batchScreenshotEvent;

        public Vector2Int ScreenshotResolution
        {
            get => _screenshotResolution;
            set
            {
                // Setting this also changes the size used by captures and file names.
                _screenshotResolution = value;
                _resWidth = _screenshotResolution.x;
                _resHeight = _screenshotResolution.y;
            }
        }

        public string ScreenshotFolderPath => Application.persistentDataPath + SCREENSHOT_FOLDER_PATH;

        #endregion

        #region PRIVATE METHODS

        private void Awake()
        {
            // After this runs, ScreenshotResolution reflects the inspector values.
            _screenshotResolution = new Vector2Int(_resWidth, _resHeight);
        }

        private void ToggleDisplayHardwareCursor()
        {
            if (_isCursorHidden)
            {
                Cursor.visible = true;
                _isCursorHidden = false;
            }
            else
            {
                Cursor.visible = false;
                _isCursorHidden = true;
            }
        }

        // Take a shot immediately
        public void TakeHiResScreenShot(string fileNameExtention = "")
        {
            if (_camera == null)
                return;

            string screenshotFolderFullPath = ScreenshotFolderPath;
            // The pattern is
            // screen_<width>x<height>_<day-month-year_hour-minute-second><suffix>.png, so with the
            // defaults names start screen_2550x3300_. Two shots in the same second with the same
            // suffix share a name, and the later write overwrites the earlier file.
            string filename = string.Format("{0}/screen_{1}x{2}_{3}{4}.png",
                                     screenshotFolderFullPath,
                                     _resWidth, _resHeight,
                                     System.DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss"),
                                     fileNameExtention);

            // Created on first use; CreateDirectory also creates missing parent folders.
            if (!System.IO.Directory.Exists(screenshotFolderFullPath))
                System.IO.Directory.CreateDirectory(screenshotFolderFullPath);

            if (_transparentScreenshot)
                TakeTransparentScreenshot(filename);
            else
                TakeStandardScreenshot(filename);

            // Logged as a warning only after the file write has returned.
            IDrasarioLogger.LogWarning<GameTags.PhotoMode>(this.GetType().Name, $"Took screenshot to: {filename}");
        }

        private void TakeTransparentScreenshot(string filename)
        {
            //Set Render Texture
            RenderTexture originalTargetTexture = _camera.targetTexture;
            // The camera target, clear flags and active render texture are saved so they can be
            // restored after capture.
            CameraClearFlags originalClearFlags = _camera.clearFlags;
            RenderTexture originalRenderTexture = RenderTexture.active;

            // Three CPU textures at full resolution: the black-background render, the
            // white-background render and the result.
            Texture2D whiteBackgroundTexture = new Texture2D(_resWidth, _resHeight, TextureFormat.ARGB32, false);
            Texture2D blackBackgroundTexture = new Texture2D(_resWidth, _resHeight, TextureFormat.ARGB32, false);
            Texture2D transparentTexture = new Texture2D(_resWidth, _resHeight, TextureFormat.ARGB32, false);

            // Temporary texture from Unity's pool, handed back by ReleaseTemporary below.
            RenderTexture renderTexture = RenderTexture.GetTemporary(_resWidth, _resHeight, 24, RenderTextureFormat.Default);
            Rect rect = new Rect(0, 0, _resWidth, _resHeight);

            RenderTexture.active = renderTexture;
            _camera.targetTexture = renderTexture;
            // A solid clear makes the background exactly black or exactly white in the two passes.
            _camera.clearFlags = CameraClearFlags.SolidColor;

            _camera.backgroundColor = Color.black;
            _camera.Render();
            // ReadPixels copies from RenderTexture.active, which is why it was pointed at the
            // camera's target above.
            blackBackgroundTexture.ReadPixels(rect, 0, 0);
            blackBackgroundTexture.Apply();

            // Render the camera's view on a white background
            _camera.backgroundColor = Color.white;
            _camera.Render();

            whiteBackgroundTexture.ReadPixels(rect, 0, 0);
            whiteBackgroundTexture.Apply();

            // Create a new transparent texture
            for (int y = 0; y < transparentTexture.height; ++y)
            {
                for (int x = 0; x < transparentTexture.width; ++x)
                {
                    // A pixel with alpha a and colour c shows a·c over black and a·c+1−a over
                    // white, so the red difference is 1−a. For example, 0.75 on white and 0.25 on
                    // black give 0.5, and alpha becomes 0.5. An opaque pixel gives a difference of
                    // 0 and alpha 1. Only the red channel is used.
                    float alpha = whiteBackgroundTexture.GetPixel(x, y).r - blackBackgroundTexture.GetPixel(x, y).r;
                    alpha = 1.0f - alpha;
                    Color color;
                    if (alpha == 0)
                    {
                        // Fully see-through pixels become clear, which also avoids dividing by
                        // zero.
                        color = Color.clear;
                    }
                    else
                    {
                        // Dividing the black-background colour by alpha undoes the darkening: 0.25
                        // / 0.5 gives back 0.5. Unity's Color division also scales the alpha
                        // component, which the next line overwrites.
                        color = blackBackgroundTexture.GetPixel(x, y) / alpha;
                    }

                    color.a = alpha;
                    transparentTexture.SetPixel(x, y, color);
                }
            }

            // Encode the transparent texture to PNG and save it to a file
            byte[] textureBytes = transparentTexture.EncodeToPNG();
            System.IO.File.WriteAllBytes(filename, textureBytes);

            // Puts back the state saved at the start of the method.
            _camera.clearFlags = originalClearFlags;
            _camera.targetTexture = originalTargetTexture;
            RenderTexture.active = originalRenderTexture;
            RenderTexture.ReleaseTemporary(renderTexture);

            // Clean up
            Destroy(blackBackgroundTexture);
            Destroy(whiteBackgroundTexture);
            Destroy(transparentTexture);
        }

        private void TakeStandardScreenshot(string filename)
        {
            // A fresh render texture per shot, at the configured depth, destroyed once its pixels
            // are read.
            RenderTexture renderTexture = new RenderTexture(_resWidth, _resHeight, _depth);
            _camera.targetTexture = renderTexture;

            Texture2D texture = new Texture2D(_resWidth, _resHeight, TextureFormat.ARGB32, false);

            _camera.Render();
            // Made active after rendering so that ReadPixels reads from it.
            RenderTexture.active = renderTexture;
            texture.ReadPixels(new Rect(0, 0, _resWidth, _resHeight), 0, 0);
            // A null target sends the camera back to rendering on screen.
            _camera.targetTexture = null;
            RenderTexture.active = null;
            Destroy(renderTexture);

            byte[] textureBytes = texture.EncodeToPNG();
            System.IO.File.WriteAllBytes(filename, textureBytes);

            Destroy(texture);
        }

        public void TakeBatchScreenShot()
        {
            // Only raises the event; listeners perform the batch capture.
            _batchScreenshotEvent.Invoke();
        }

        #endregion
    }
}
