/*
 * Displays the current race's objective text and plays an intro timeline a set delay after the
 * race starts. Awake hooks RaceStarted and RestartRace on the current game mode when it is a race
 * mode. If no game-mode manager exists yet, it waits for the manager to load and hooks them then.
 * Start fills the text from the story event tied to the post-race handler, or from per-mode UI
 * settings. OnRaceStarted counts down frame time until _delay runs out before playing, and
 * OnRaceRestarted cancels a pending countdown through the shared CancellationTokenSource, which
 * exists only while a countdown is pending.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Racing;
using System;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;


namespace Drasario.GCU3.UI
{
	[UseVisualElements]
	public sealed class ObjectiveNotifierUI : MonoBehaviour
	{
		[SerializeField] PlayableDirector _director;
		[SerializeField, Min(0)] float _delay = 1;
		[SerializeField] TextMeshProUGUI _objectiveText;

		IGCU3RaceMode _raceMode;
		CancellationTokenSource _tokenSource;

		private void OnDestroy()
		{
			IGenericManager<GameModeManager>.ManagerLoaded -= OnGameModeManagerLoaded;
			if (_raceMode != null)
			{
				_raceMode.RaceStarted -= OnRaceStarted;
				_raceMode.RestartRace -= OnRaceRestarted;
				_raceMode = null;
			}
			if (_tokenSource != null)
			{
				_tokenSource.Dispose();
				_tokenSource = null;
			}
		}

		private void Awake()
		{
			if (GameModeManager.HasInstance)
			{
				IGCU3RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
				if (raceMode != null)
				{
					_raceMode = raceMode;
					_raceMode.RaceStarted += OnRaceStarted;
					_raceMode.RestartRace += OnRaceRestarted;
				}
			}
			else
			{
				// Subscribed only when no manager exists yet. This handler is removed in OnDestroy.
				IGenericManager<GameModeManager>.ManagerLoaded += OnGameModeManagerLoaded;
			}
		}

		private void Start()
		{
			// Get objective event
			IGCU3RaceMode raceMode = _raceMode;
			// With no race mode found yet (manager not loaded, or not a race), the text is left as it is.
			if (raceMode == null)
			{
				return;
			}
			// The data cast is used without a null check, so the race mode must carry GCU3RaceModeData.
			GCU3RaceModeData raceData = raceMode.Data as GCU3RaceModeData;
			// Stays Invalid when the post-race handler is neither a career nor an onboarding
			// handler.
			UniqueId eventId = UniqueId.Invalid;
			string objectiveString = null;
			if (raceData.PostRaceHandler is CareerPostRaceHandler careerHandler)
			{
				eventId = careerHandler.EventUniqueId;
			}
			if (raceData.PostRaceHandler is OnBoardingPostRaceHandler onBoardingHandler)
			{
				eventId = onBoardingHandler.EventUniqueId;
			}
			// Fetch and set the text
			StoryCatalog storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>();
			GCU3RaceModeUISettings raceModeUiSettings = DatabaseManager.Instance.GetScriptableObject<GCU3RaceModeUISettings>();
			// The event's own objective text takes precedence; the mode-type settings are the
			// fallback, and with neither the text ends up empty.
			if (storyCatalog.Data.TryGetEventDescription(eventId, out EventDescription goal) && goal.TryGetFirstExtraInfo<RaceObjectiveEventExtraInfo>(out RaceObjectiveEventExtraInfo extraInfo))
			{
				objectiveString = extraInfo.RaceObjectiveLocalizedString.Text;
			}
			else if(raceModeUiSettings != null && raceModeUiSettings.TryGetSettings(raceMode.RuntimeData.ModeType, out var settings))
			{
				objectiveString = settings.ObjectiveLocalizedText.Text;
			}
			_objectiveText.text = objectiveString ?? string.Empty;
		}

		private async void OnRaceStarted()
		{
			try
			{
				if (_delay > 0)
				{
					_tokenSource = new CancellationTokenSource();
					float delay = _delay;
					// Each pass subtracts one Time.deltaTime and yields; with _delay 1 and a
					// steady 0.02 s deltaTime, the director plays after 50 passes.
					while (delay > 0)
					{
						delay -= Time.deltaTime;
						await Task.Yield();
						// A null source means OnDestroy disposed it; a cancelled one means the
						// race restarted. Either way the director is not played.
						if (_tokenSource == null || _tokenSource.IsCancellationRequested)
						{
							return;
						}
					}
				}
				// With _delay at 0 the director plays at once and no token source is created.
				_director.Play();
			}
			finally
			{
				if (_tokenSource != null)
				{
					_tokenSource.Dispose();
					_tokenSource = null;
				}
			}
		}

		private void OnRaceRestarted()
		{
			if (_tokenSource != null)
			{
				_tokenSource.Cancel();
			}
		}

		private void OnGameModeManagerLoaded(GameModeManager manager)
		{
			IGCU3RaceMode raceMode = GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
			if (raceMode != null)
			{
				_raceMode = raceMode;
				_raceMode.RaceStarted += OnRaceStarted;
				_raceMode.RestartRace += OnRaceRestarted;
			}
		}
	}
}
