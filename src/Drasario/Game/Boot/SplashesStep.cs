/*
 * Boot step that instantiates the configured splash canvas prefab and plays its image sequence
 * when running on SteamOS, or its video sequence otherwise. When the step finishes, it disposes
 * the canvas and destroys its GameObject. If no prefab is set, the step completes without doing
 * anything.
 */
using System.Threading.Tasks;
using Drasario.GCU3.Platforms;
using UnityEngine;

namespace Drasario.Game.Boot
{
	[HelpURL("https://docs.example/wiki/Splash+Screens+Boot+Step#Splashes-Step")]
	public sealed class SplashesStep : Drasario.Core.Boot.IBootStep
	{
		private SplashesStepParameters _splashesStepParameters;
		private SplashScreenSequenceCanvas _splashScreenSequenceCanvas;

		/// <summary>
		/// The step name and the non-blocking flag are passed to the IBootStep base, which decides
		/// whether boot waits for this step.
		/// </summary>
		public SplashesStep(SplashesStepParameters parameters, bool isNonBlocking = false) : base("SplashScreensStep", isNonBlocking)
		{
			_splashesStepParameters = parameters;
		}

		protected override async Task InternalProcess()
		{
			if (_splashesStepParameters.SplashScreenSequenceCanvas == null)
				return;

			_splashScreenSequenceCanvas = Object.Instantiate(_splashesStepParameters.SplashScreenSequenceCanvas);
			if (_splashScreenSequenceCanvas == null)
				return;

			//If OS is SteamDeck or DeckApp => STEAMOS, play splash image instead !
			if (SteamOSHelper.IsAppRunningOnSteamOS())
				await _splashScreenSequenceCanvas.PlaySplashImageSequence(_splashesStepParameters);
			else
				await _splashScreenSequenceCanvas.PlaySplashVideoSequence(_splashesStepParameters);

			// References are dropped once the sequence has finished, so the asset and the
			// destroyed canvas are not held by the step.
			_splashesStepParameters = null;
            _splashScreenSequenceCanvas.Dispose();
			Object.Destroy(_splashScreenSequenceCanvas.gameObject);
			_splashScreenSequenceCanvas = null;
		}
	}
}
