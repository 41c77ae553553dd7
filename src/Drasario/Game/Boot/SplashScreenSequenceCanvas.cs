/*
 * Plays a boot splash sequence, either as videos with optional FMOD audio drawn into a
 * screen-sized render texture, or as still sprites shown between fader requests. The video path
 * sets up the texture, loads every clip concurrently, then plays the clips one at a time. Each
 * clip waits on a shared TaskCompletionSource, which is completed either by the player's end
 * callback or by a button press that WaitVideoSkip polls for. After the last clip, the sequence is
 * recorded as viewed in PlayerPrefs and everything is disposed. The image path wraps the sprites
 * in a fader request that is registered before them and unregistered after them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.CoreUI;
using Drasario.Game.Boot;
using Drasario.GCU3.Platforms;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using UnityEngine.Video;
using Screen = UnityEngine.Screen;

namespace Drasario.Game.Boot
{
	[HelpURL("https://docs.example/wiki/Splash+Screens+Boot+Step#Splash-Screen-Sequence-Canvas")]
	public sealed class SplashScreenSequenceCanvas : MonoBehaviour, IDisposable
	{
		/// <summary>
		/// PlayerPrefs.GetInt returns 0 until SetAllVideoPlayed writes 1, so 0 means the video
		/// sequence has never been played to its end.
		/// </summary>
		private const string SPLASH_VIEWED_KEY = "SPLASH_VIEWED";
		[SerializeField] private UIVideoPlayer _videoPlayer;
		[SerializeField] private RawImage _videoImage;
		[SerializeField] private Image _image;

		private SplashesStepParameters _parameters;
		private RenderTexture _splashRenderTexture;
		private IReadOnlyList<SplashVideoAndAudio> _splashVideoList;

		/// <summary>
		/// Set by the input callback and polled by WaitVideoSkip; it is reset before each
		/// subscription so a press during an earlier clip cannot skip the next one.
		/// </summary>
		private bool _anyButtonPressed;

		private IDisposable _disposable;
		/// <summary>
		/// Non-null only while a clip is playing; PlayVideoClip waits on it and clears it
		/// afterwards.
		/// </summary>
		private TaskCompletionSource<bool> _videoPlayedCompletionSource;

		/// <summary>
		/// Called both by SetAllVideoPlayed and by SplashesStep, so each part null-checks and then
		/// clears its field, which makes the second call do nothing.
		/// </summary>
		public void Dispose()
		{
			_videoPlayedCompletionSource = null;
			_parameters = null;

			if (_splashVideoList != null)
			{
				foreach (var splashVideoClip in _splashVideoList)
				{
					if (splashVideoClip.VideoAsset.IsValid())
						splashVideoClip.VideoAsset.ReleaseAsset();
				}

				_splashVideoList = null;
			}

			if (_disposable != null)
			{
				_disposable.Dispose();
				_disposable = null;
			}

			DisposeVideoTexture();
		}

		/// <summary>
		/// Indexes stay aligned with _splashVideoList, so each clip plays with its own AudioEvent;
		/// with three entries where the second key is invalid, loadedClips is [c0, null, c2] and c0
		/// then c2 play.
		/// </summary>
		public async Task PlaySplashVideoSequence(SplashesStepParameters parameters)
		{
			_parameters = parameters;
			_splashVideoList = _parameters.SplashVideoList;
			SetupVideoTexture();

			var loadedClips = await LoadVideoClips(_splashVideoList);
			for (var videoIndex = 0; videoIndex < _splashVideoList.Count; videoIndex++)
			{
				if (loadedClips[videoIndex] != null)
					await PlayVideoClip(loadedClips[videoIndex], _splashVideoList[videoIndex].AudioEvent);
			}

			SetAllVideoPlayed();
		}

		public async Task PlaySplashImageSequence(SplashesStepParameters parameters)
		{
			_parameters = parameters;
			var imageSettings = _parameters.SplashImageList;

			// Registers the fader before the first image so each DisplayImage can unregister it to
			// reveal its sprite and then register it again.
			await GCU3FadeManager.Instance.RegisterFaderRequest(this, 1f);

			foreach (var image in imageSettings)
				await DisplayImage(image);

			await GCU3FadeManager.Instance.UnregisterFaderRequest(this, 0.0f);
		}

		private void SetupVideoTexture()
		{
			// A screen-sized target with a 16-bit depth buffer, cleared before use; the player and
			// the image stay hidden until PlayVideoClip shows them.
			_splashRenderTexture = new RenderTexture(Screen.width, Screen.height, 16, RenderTextureFormat.Default);
			_splashRenderTexture.name = nameof(_splashRenderTexture);
			_splashRenderTexture.Create();
			GCU3UIHelper.ClearRenderTexture(in _splashRenderTexture);

			_videoPlayer.SetRenderTexture(_splashRenderTexture);
			_videoPlayer.gameObject.SetActive(false);

			_videoImage.texture = _splashRenderTexture;
			_videoImage.enabled = false;
		}

		private void DisposeVideoTexture()
		{
			if (_splashRenderTexture != null)
			{
				_splashRenderTexture.DiscardContents();
				_splashRenderTexture.Release();
				_splashRenderTexture = null;
			}
		}

		/// <summary>
		/// Every load is started before any is awaited, so the loads run concurrently; an invalid
		/// key logs a warning and leaves a null slot.
		/// </summary>
		private async Task<List<VideoClip>> LoadVideoClips(IReadOnlyList<SplashVideoAndAudio> splashClips)
		{
			int clipCount = splashClips.Count;
			var taskArray = new Task<VideoClip>[clipCount];
			for (var i = 0; i < clipCount; i++)
			{
				if (!splashClips[i].VideoAsset.RuntimeKeyIsValid())
				{
					taskArray[i] = null;
					IDrasarioLogger.LogWarning<GameTags>(GetType().Name, $"Failed to load Splash Video Clip #{i} : the asset reference is not valid !");
				}
				else
					taskArray[i] = splashClips[i].VideoAsset.LoadAssetAsync<VideoClip>().Task;
			}

			var result = new List<VideoClip>(splashClips.Count);
			for (var i = 0; i < clipCount; i++)
			{
				if (taskArray[i] != null)
					await taskArray[i];

				// Insert at index i on a list that already holds i items appends, so result[i]
				// matches splashClips[i], with null for skipped entries.
				result.Insert(i, taskArray[i]?.Result);
			}

			return result;
		}

		private async Task PlayVideoClip(VideoClip videoClip, FMODUnity.EventReference @event)
		{
			_videoPlayedCompletionSource = new TaskCompletionSource<bool>();

			var settings = new UIVideoSettings(false, false);
			try
			{
				_videoPlayer.gameObject.SetActive(true);
				_videoPlayer.PlayVideo(videoClip, settings, OnVideoPlayed);
			}
			catch (Exception e)
			{
				// A throwing player skips only this clip: no audio is started, and the sequence
				// moves on to the next clip.
				IDrasarioLogger.LogError<GameTags>(GetType().Name, $"VideoPlayer caused an exception, skipping ! {e}");
				_videoPlayedCompletionSource = null;
				return;
			}

			var clipAudioHandler = TryPlayAudio(@event);

			_videoImage.enabled = true;

			CancellationTokenSource skipCancellationTokenSource = null;
			// Skip is allowed when IsSkippable is set, unless this is the first launch and
			// DisableSkipOnFirstTime is on; on a first launch GetInt gives 0, the inner test is
			// true, and no listener starts.
			if (!(PlayerPrefs.GetInt(SPLASH_VIEWED_KEY) == 0 && _parameters.DisableSkipOnFirstTime) && _parameters.IsSkippable)
			{
				skipCancellationTokenSource = new CancellationTokenSource();
				// Deliberately not awaited; the skip poll runs alongside the video and completes
				// the same source when a button is pressed.
				WaitVideoSkip(skipCancellationTokenSource.Token);
			}

			await _videoPlayedCompletionSource.Task;

			_videoImage.enabled = false;
			_videoPlayer.StopVideo();
			_videoPlayer.gameObject.SetActive(false);
			GCU3UIHelper.ClearRenderTexture(in _splashRenderTexture);

			clipAudioHandler?.Delete();

			// Stops the skip poll after a natural end, so its loop disposes the input subscription
			// instead of completing a finished source.
			if (skipCancellationTokenSource != null)
				skipCancellationTokenSource.Cancel();

			_videoPlayedCompletionSource = null;
		}

		private FMODEventHandler TryPlayAudio(FMODUnity.EventReference @event)
		{
			if (@event.IsNull)
				return null;

			var clipAudioHandler = new FMODEventHandler();

			clipAudioHandler.TryCreateInstance(in @event, null);
			clipAudioHandler.TryStart();

			return clipAudioHandler;
		}

		/// <summary>
		/// The viewed flag is written only here, after the whole video sequence; the image sequence
		/// never sets it.
		/// </summary>
		private void SetAllVideoPlayed()
		{
			_videoPlayer.enabled = false;
			_videoPlayer.gameObject.SetActive(false);
			_videoImage.color = Color.black;
			if (_splashRenderTexture != null)
			{
				_splashRenderTexture.DiscardContents();
				_splashRenderTexture.Release();
				_splashRenderTexture = null;
			}

			PlayerPrefs.SetInt(SPLASH_VIEWED_KEY, 1);

			Dispose();
		}

		private async Task<bool> WaitVideoSkip(CancellationToken cancellationToken)
		{
			// Wait for end of frame to avoid skipping other elements
			await Task.Yield();

			_anyButtonPressed = false;
			// Subscribes only after the yield, so input already in flight when the clip starts is
			// not counted.
			_disposable = InputSystem.onAnyButtonPress.Call(OnButtonPressed);

			while (!IsAnyKeyPressed())
			{
				if (cancellationToken.IsCancellationRequested)
				{
					_disposable.Dispose();
					return false;
				}

				await Task.Yield();
			}
			_videoPlayedCompletionSource.SetResult(true);
			_disposable.Dispose();
			return true;
		}

		private bool IsAnyKeyPressed()
		{
			return _anyButtonPressed;
		}

		private async Task DisplayImage(SplashImageSettings settings)
		{
			// Without an Image every sprite is skipped, but the caller still registers and
			// unregisters the fader around the sequence.
			if (_image == null)
				return;

			_image.enabled = true;
			_image.sprite = settings.Sprite;

			//Fade out
			await GCU3FadeManager.Instance.UnregisterFaderRequest(this, settings.FadeOutDurationSec);

			await Task.Delay(settings.DisplayDurationMs);

			//Fade in
			await GCU3FadeManager.Instance.RegisterFaderRequest(this, settings.FadeInDurationSec);

			// Re-checked because the component can be destroyed during the awaits above.
			if (_image != null)
				_image.enabled = false;
		}

		private void OnButtonPressed(InputControl _)
		{
			_anyButtonPressed = true;
		}

		/// <summary>
		/// End-of-clip callback given to PlayVideo; the IsCompleted test makes a late call after a
		/// skip do nothing.
		/// </summary>
		private void OnVideoPlayed()
		{
			if (_videoPlayedCompletionSource != null && !_videoPlayedCompletionSource.Task.IsCompleted)
				_videoPlayedCompletionSource.SetResult(true);
		}
	}
}
