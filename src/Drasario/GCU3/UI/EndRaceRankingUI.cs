/*
 * Shows a racer's final ranking when that racer crosses the race end marker, and hides it again on
 * restart. Initialize binds the component to one racer and that racer's race module, then listens
 * to the static RacerProgression checkpoint and lap events, which fire for every racer and are
 * filtered by racer in the handler. Show hides the listed components, shows the background and
 * ordinal text and plays the director, while a race restart hides all of that and reactivates
 * those components.
 */
using Drasario.Core.Localization;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
	public sealed class EndRaceRankingUI : MonoBehaviour, IRacerViewComponent
	{
		[SerializeField] PlayableDirector _director;
		[SerializeField] Image _background;
		[SerializeField] List<TextMeshProUGUI> _rankingTexts;
		[SerializeField] List<GameObject> _componentsToHide;

		private IVehicleActorRaceModule _raceModule;
		private Drasario.Racing.Racer.Racer _racer;

		/// <summary>
		/// The progression events are static, so they must be removed here or they would keep
		/// calling into this destroyed component.
		/// </summary>
		void OnDestroy()
		{
			if (_raceModule != null)
			{
				_raceModule.RaceRestartedEvent -= OnRaceRestarted;
				_raceModule = null;
			}
			RacerProgression.CheckpointEvent -= OnRaceEndMarkerCrossed;
			RacerProgression.NewLapEvent -= OnRaceEndMarkerCrossed;
			_racer = null;
		}
		public void Initialize(RacerView racerView)
		{
			_racer = racerView.Racer;
			IVehicleActor actor = _racer.VehicleActor;
			// When the actor is null or lacks the module, _raceModule stays null and the ranking
			// is never shown.
			if (actor != null && actor.TryGetFirstModule(out _raceModule))
			{
				_raceModule.RaceRestartedEvent += OnRaceRestarted;
			}
			RacerProgression.CheckpointEvent += OnRaceEndMarkerCrossed;
			RacerProgression.NewLapEvent += OnRaceEndMarkerCrossed;
			Hide();
		}

		private void Show(int ranking)
		{
			if (_componentsToHide != null)
			{
				foreach(var o in _componentsToHide)
				{
					o.SetActive(false);
				}
			}
			if (_background != null)
			{
				_background.gameObject.SetActive(true);
			}
			string formattedRanking = LocalizationTools.FormatOrdinal(ranking);
			if (_rankingTexts != null)
			{
				foreach (var text in _rankingTexts)
				{
					// An empty formatted ordinal hides each text instead of showing a blank one.
					if (!string.IsNullOrEmpty(formattedRanking))
					{
						text.gameObject.SetActive(true);
						text.text = formattedRanking;
					}
					else
					{
						text.gameObject.SetActive(false);
					}
				}
			}
			if (_director != null)
			{
				_director.Play();
			}
		}

		private void Hide()
		{
			if (_director != null)
			{
				_director.Stop();
			}
			if (_background != null)
			{
				_background.gameObject.SetActive(false);
			}
			if (_rankingTexts != null)
			{
				foreach (var text in _rankingTexts)
				{
					text.gameObject.SetActive(false);
				}
			}
		}

		private void OnRaceEndMarkerCrossed(RacerLapData data)
		{
			if(data.racer != _racer)
			{
				return;
			}
			if (_raceModule != null && data.isEnd)
			{
				// Find ranking
				Show(_raceModule.RaceRanking);
			}
		}

		private void OnRaceRestarted()
		{
            Hide();
			if (_componentsToHide != null)
			{
				foreach (var o in _componentsToHide)
				{
					o.SetActive(true);
				}
			}
		}
	}
}
