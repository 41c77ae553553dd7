/*
 * Wraps the race countdown UI prefab, a RaceCountDownMenu loaded through the base UI module, and
 * exposes three events: countdown started, countdown finished and countdown sensor fired.
 * StartCountdown shows the prefab and plays it with a completion callback. Pause, resume, hide and
 * the sensor signal are forwarded directly.
 */
using System;
using Drasario.Core.Game;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.RaceMode
{
	public sealed class CountdownModule : IGameModeUIModule<RaceCountDownMenu>
	{
		private Action _countDownSensorFiredEvent;
		private Action _countdownFinishedEvent;
		private Action _countdownStartEvent;

		public event Action CountDownSensorFired
		{
			// Removing before adding means a delegate subscribed twice is still invoked only once,
			// and removing an absent delegate does nothing.
			add    { _countDownSensorFiredEvent -= value; _countDownSensorFiredEvent += value; }
			remove { _countDownSensorFiredEvent -= value; }
		}

		public event Action CountdownFinished
		{
			add    { _countdownFinishedEvent -= value; _countdownFinishedEvent += value; }
			remove { _countdownFinishedEvent -= value; }
		}

		public event Action CountdownStarted
		{
			add    { _countdownStartEvent -= value; _countdownStartEvent += value; }
			remove { _countdownStartEvent -= value; }
		}

		public CountdownModule(IGameMode gameMode, UnityEngine.AddressableAssets.AssetReference countdownPrefabAsset, bool preload) : base(gameMode, countdownPrefabAsset, preload)
		{ }

		public override void Delete()
		{
			_countdownFinishedEvent = null;
			_countdownStartEvent    = null;

			base.Delete();
		}

		public void StartCountdown()
		{
			base.PrefabInstance.Show();
			// OnCoundownFinished is handed to the prefab as its completion callback, which is how
			// CountdownFinished gets raised.
			base.PrefabInstance.Play(OnCoundownFinished);
			_countdownStartEvent?.Invoke();
		}

		public void HideCountdown()
		{
			base.PrefabInstance.Hide();
		}

		public void PauseCountdown()
		{
			base.PrefabInstance.Pause();
		}

		public void ResumeCountdown()
		{
			base.PrefabInstance.Resume();
		}

		public void OnCountdownSensorFired()
		{
			_countDownSensorFiredEvent?.Invoke();
		}

		private void OnCoundownFinished()
		{
			_countdownFinishedEvent?.Invoke();
		}
	}
}
