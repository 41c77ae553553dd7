/*
 * Serialized asset holding the splash configuration: the canvas prefab, the video and image lists,
 * and the skip rules. SplashesStep and SplashScreenSequenceCanvas read it through read-only
 * getters.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.Boot
{
	[UseVisualElements]
	[HelpURL("https://docs.example/wiki/Splash+Screens+Boot+Step#Splashes-Step-Parameters")]
	public sealed class SplashesStepParameters : ScriptableObject
	{
		[Tooltip("Allow to skip one splash video by pressing any button.")]
		[SerializeField] private bool _isSkippable = true;

		[Tooltip("Disable the skip on the first launch.")]
		[SerializeField] private bool _disableSkipOnFirstTime = true;

		[Tooltip("Prevent logos from being played on Editor.")]
		[SerializeField] private bool _skipInEditor = true;

		[SerializeField] private SplashScreenSequenceCanvas _splashScreenSequenceCanvas;
		[SerializeField] private List<SplashVideoAndAudio> _splashVideoList;
		[SerializeField] private List<SplashVideoAndAudio> _splashVideoListPS5;
		[SerializeField] private List<SplashImageSettings> _splashImageList;

        public SplashScreenSequenceCanvas SplashScreenSequenceCanvas => _splashScreenSequenceCanvas;
		
		/// <summary>
		/// Exposed as read-only lists; the canvas indexes the video list alongside its loaded clips
		/// and iterates the image list.
		/// </summary>
		public IReadOnlyList<SplashVideoAndAudio> SplashVideoList => _splashVideoList;
		public IReadOnlyList<SplashImageSettings> SplashImageList => _splashImageList;
		/// <summary>
		/// Combined with DisableSkipOnFirstTime in PlayVideoClip: a video can be skipped only if
		/// this is true and, when that flag is set, the video sequence has already finished once.
		/// </summary>
		public bool IsSkippable => _isSkippable;
		public bool DisableSkipOnFirstTime => _disableSkipOnFirstTime;
	}
}
