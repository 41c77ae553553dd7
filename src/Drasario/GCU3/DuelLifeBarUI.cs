/*
 * Drives one racer's life bar in a duel. Initialize finds the duel module and waits for its init
 * event; OnPlayersInit then picks which racer this bar follows, sizes the sliders to that racer's
 * total life and subscribes to the distance, life and collision events. Distance updates switch
 * between a leader slider and a pair of trailing sliders that preview pending damage. Life updates
 * start a curve-driven drain of the trailing slider, which Update advances each frame. While the
 * drain runs, distance and life updates are dropped and the countdown text is frozen; when it
 * finishes, both are released, the distance view is refreshed and the duel ends if a racer is
 * dead.
 */
using System;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.UI;

using TMPro;

using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using Drasario.GCU3.Race;
using Drasario.GCU3.Race.UI;

namespace Drasario.GCU3
{
   public class DuelLifeBarUI : MonoBehaviour, IRacerViewComponent, IPausable
   {
      // PRIVATE MEMBERS : _CAPITAL_NOTATION

      // Takes Damages
      [Space(20)]
      [Header("Events - Take Damages")]
      [SerializeField][Range(0.2f, 3.0f)]
      private float _animTakeDamageInSeconds = 1.0f;
      [SerializeField]
      private UnityEvent _onPlayerTakeDamage = new UnityEvent();

      // Collision
      [Space(20)]
      [Header("Events - Collision")]
      [SerializeField]
      private UnityEvent _onPlayerCollide = new UnityEvent();

      // Leader
      [Space(20)]
      [Header("Events - Leader")]
      [SerializeField]
      private UnityEvent _onPlayerBecomeLeader = new UnityEvent();

      // Winner
      [Header("Player in front")]
      [SerializeField]
      private Slider _winSlider;
      
      // Threashold
      [Space(20)]
      [Header("Events - Treshold")]
      [SerializeField][Range(1.0f, 90.0f)]
      private float _lifePercentageThreshold = 10.0f;
      [SerializeField]
      private UnityEvent _onAboveThreshold = new UnityEvent();
      [SerializeField]
      private UnityEvent _onBelowThreshold = new UnityEvent();

      // Loser
      [Header("Player behind")]
      [SerializeField]
      private Slider _loseBehindSlider;
      [SerializeField]
      private Slider _loseFrontSlider;

      // General
      [Header("General")]
      [SerializeField]
      private TextMeshProUGUI _playerNameText;
      [SerializeField]
      private Image _playerIcon;
      [SerializeField]
      private DuelViewComponent _duelViewComponent;

      [SerializeField]
      private bool _isOpponent;
      [SerializeField]
      private AnimationCurve _animTakeDamageCurve;
      [SerializeField]
      private PlayableDirector _playableDirector;

      private RacerView _racerView;
      private DuelRaceModeModule _duelRaceModeModule;

      /// <summary>
      /// Set while the damage drain runs. Distance and life updates arriving then are dropped, not
      /// queued, so the end of the drain re-runs OnDistanceUpdated to catch up.
      /// </summary>
      private bool _isUpdateBlocked;

      private bool _isLeader;
      private bool _isPaused;

      private bool _isAnimating;
      private float _animStartValue;
      private float _animEndValue;
      private float _animDuration;
      private float _animElapsed;
      /// <summary>
      /// Director time captured when the game pauses; the flag below lets ResumePlayableDirector
      /// restore it once and then clear itself.
      /// </summary>
      private double _savedPlayableTime;
      private bool _shouldRestorePlayableTime;
      /// <summary>
      /// Stays -1 until SetupIDs assigns it; every event handler compares incoming racer ids
      /// against it.
      /// </summary>
      private int _playerId = -1;

      // UNITY CALLS
      public void OnDestroy()
      {
         if (TrueSingleton<PauseManager>.HasInstance)
         {
            TrueSingleton<PauseManager>.Instance.UnregisterPausable(this);
         }

         // Detaches every handler this component may have added, including those attached only in
         // OnPlayersInit; removing a handler that was never added has no effect on a C# event.
         if (_duelRaceModeModule != null)
         {
            _duelRaceModeModule.OnModuleInit -= OnPlayersInit;
            _duelRaceModeModule.OnDistanceUpdated -= OnDistanceUpdated;
            _duelRaceModeModule.OnPlayersLifeUpdate -= OnPlayersLifeUpdate;
            _duelRaceModeModule.OnPlayersCollideEvent -= OnPlayersCollide;
            _duelRaceModeModule = null;
         }
      }
      public void Start()
      {
         if(TrueSingleton<PauseManager>.HasInstance)
         {
            TrueSingleton<PauseManager>.Instance.RegisterPausable(this);
         }
      }

      // ---

      private void StartToBlockUpdate()
      {
         _isUpdateBlocked = true;
      }
      private void StopToBlockUpdate()
      {
         _isUpdateBlocked = false;
      }

      // ---

      public void Initialize(RacerView racerView)
      {
         // Get the main racemodule[Duel]
         if (!(BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as GCU3.Game.IGCU3RaceMode).TryGetFirstModuleOfType<DuelRaceModeModule>(out _duelRaceModeModule))
         {
            IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no DuelRaceModeModule !");
            return;
         }

         _racerView = racerView;
         // Only the init event is hooked here; the other handlers are attached in OnPlayersInit,
         // once the racer id can be resolved.
         _duelRaceModeModule.OnModuleInit += OnPlayersInit;
      }


      /// <summary>
      /// With more than one human player, each bar follows its own racer view's racer. With one
      /// human, the player bar follows that racer and the opponent bar follows the single AI racer.
      /// _playerId stays -1 if the module lookup fails or there is not exactly one AI racer.
      /// </summary>
      private void SetupIDs(RacerView racerView)
      {
         // Si plus d'un joueur, sauter cette étape, ça ne sert à rien
         if (_duelRaceModeModule.HasStrictlyMoreThanOnePlayer() == true)
         {
            _playerId = racerView.Racer.Id;
            return;
         }

         // Sinon, configurer l'ID pour le joueur
         if (_isOpponent == false)
         {
            _playerId = racerView.Racer.Id;
            return;
         }
         
         // Get all racers
         if (!(BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as GCU3.Game.IGCU3RaceMode).TryGetFirstModuleOfType<RacersManagementModule>(out var racersManagementModule))
         {
            IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no RacersManagementModule !");
            return;
         }
               
         var aiRacers = new System.Collections.Generic.List<IRacer>();
         racersManagementModule.GetAIRacers(ref aiRacers);

         if(aiRacers.Count != 1)
         {
            IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is more than one opponent in duel race mode, this is not supported !");
            return;
         }
         
         _playerId = aiRacers[0].Id;
      }

      private void OnPlayersInit()
      {
         SetupIDs(_racerView);

         // Défini les données d'écoute
         StopToBlockUpdate();
         _duelRaceModeModule.OnDistanceUpdated += OnDistanceUpdated;
         _duelRaceModeModule.OnPlayersLifeUpdate += OnPlayersLifeUpdate;
         _duelRaceModeModule.OnPlayersCollideEvent += OnPlayersCollide;

         var duelRacer = _duelRaceModeModule.GetDuelRacerFromID(_playerId);

         // With several human players an icon identifies the bar instead of a nickname.
         if (_duelRaceModeModule.HasStrictlyMoreThanOnePlayer())
         {
            _playerIcon.gameObject.SetActive(true);
            _playerNameText.gameObject.SetActive(false);
         }
         else
         {
            _playerNameText.text = duelRacer.Racer.Data.Nickname;
            _playerIcon.gameObject.SetActive(false);
            _playerNameText.gameObject.SetActive(true);
         }

         // All three sliders start full at the followed racer's total life, on a 0 to TotalLife
         // scale.
         _winSlider.maxValue = duelRacer.TotalLife;
         _winSlider.minValue = 0.0f;
         _winSlider.value = duelRacer.TotalLife;

         _loseBehindSlider.maxValue = duelRacer.TotalLife;
         _loseBehindSlider.minValue = 0.0f;
         _loseBehindSlider.value = duelRacer.TotalLife;

         _loseFrontSlider.maxValue = duelRacer.TotalLife;
         _loseFrontSlider.minValue = 0.0f;
         _loseFrontSlider.value = duelRacer.TotalLife;

         _onAboveThreshold?.Invoke();
      }

      // ---

      private void OnPlayersCollide(RacerDuelDatas racer, float damages)
      {
         if (racer.Racer.Id != _playerId)
         {
            return;
         }

         // Collisions set only the leader slider and are handled even while the drain blocks other
         // updates; the duel can end here directly when a racer is dead.
         _winSlider.value = racer.PlayerLife;
         
         _onPlayerCollide?.Invoke();

         if (_duelRaceModeModule.IsOnePlayerDead)
         {
            _duelRaceModeModule.EndDuelRacemode();
         }

      }

      private void OnDistanceUpdated()
      {
         if (_isUpdateBlocked)
         {
            return;
         }

         RacerDuelDatas racerBehind = _duelRaceModeModule.GetRacerBehind();

         // When this bar's racer trails, the behind slider shows current life and the front slider
         // shows life minus the module's pending damage truncated to an int; for example, life 80
         // with Damages 12.7 gives 68 in front and 80 behind.
         if (racerBehind.Racer.Id == _playerId)
         {
            _loseBehindSlider.gameObject.SetActive(true);
            _winSlider.gameObject.SetActive(false);

            // Losing the lead resets the flag without an event; only gaining it fires
            // _onPlayerBecomeLeader, once per transition.
            if (_isLeader == true)
            {
               _isLeader = false;
            }
            
            int damages = (int) _duelRaceModeModule.Damages;
            _loseFrontSlider.value = racerBehind.PlayerLife - damages;
            _loseBehindSlider.value = racerBehind.PlayerLife;
         }
         else
         {
            _loseBehindSlider.gameObject.SetActive(false);
            _winSlider.gameObject.SetActive(true);

            if(_isLeader == false)
            {
               _isLeader = true;
               _onPlayerBecomeLeader?.Invoke();
            }
         }
      }
      private void OnPlayersLifeUpdate(RacerDuelDatas racerBehind)
      {
         if (_isUpdateBlocked)
         {
            return;
         }

         if (racerBehind.Racer.Id != _playerId)
         {
            return;
         }

         _winSlider.value = racerBehind.PlayerLife;

         _onPlayerTakeDamage?.Invoke();

         // Checked against the new life on every update, so the below event fires again for each
         // hit that leaves the racer under the threshold.
         if (racerBehind.PlayerLife / racerBehind.TotalLife * 100.0f <= _lifePercentageThreshold)
         {
            _onBelowThreshold?.Invoke();
         }

         // The leader slider above changes instantly, while the trailing slider drains from its
         // displayed value to the new life.
         AnimateTempDamageSlider(_loseBehindSlider.value, racerBehind.PlayerLife, _animTakeDamageInSeconds);
      }
      public void AnimateTempDamageSlider(float startValue, float endValue, float duration)
      {
         // Blocking stops OnDistanceUpdated from overwriting the behind slider while it drains.
         StartToBlockUpdate();
         if (_duelViewComponent != null)
         {
            _duelViewComponent.SetCountdownTextFreeze(true);
         }

         _animStartValue = startValue;
         _animEndValue = endValue;
         _animDuration = duration;
         _animElapsed = 0f;
         _isAnimating = true;
      }

      private void Update()
      {
         // _animElapsed does not advance while paused, so the drain resumes where it stopped.
         if(_isPaused)
         {
            return;
         }
         UpdateTempDamageAnimation();
      }
      private void UpdateTempDamageAnimation()
      {
         if (!_isAnimating)
         {
            return;
         }

         _animElapsed += Time.deltaTime;
         // Example: start 80, end 68, duration 1 s, 0.5 s elapsed and a linear curve give t = 0.5
         // and a slider value of 74.
         float t = Mathf.Clamp01(_animElapsed / _animDuration);

         float curveEval = _animTakeDamageCurve.Evaluate(t);
         float newValue = Mathf.Lerp(_animStartValue, _animEndValue, curveEval);
         _loseBehindSlider.value = newValue;

         if (_animElapsed >= _animDuration)
         {
            // The curve need not reach 1 at t = 1, so the end value is set directly.
            _loseBehindSlider.value = _animEndValue;
            _isAnimating = false;

            if (_duelViewComponent != null)
            {
               _duelViewComponent.SetCountdownTextFreeze(false);
            }

            StopToBlockUpdate();
            // Catches up on the distance updates that were dropped during the drain, now that
            // updates are unblocked.
            OnDistanceUpdated();

            // Life updates never end the duel themselves; after a hit, it ends here once the drain
            // has played out.
            if (_duelRaceModeModule.IsOnePlayerDead)
            {
               _duelRaceModeModule.EndDuelRacemode();
            }
         }
      }

      // IPausable Interface
      public void OnGamePaused()
      {
         _isPaused = true;
         // Only a playing director is paused and has its time saved. OnGameResumed does not
         // restart it; ResumePlayableDirector does on the next OnEnable.
         PausePlayableDirector();
      }

      private void PausePlayableDirector()
      {
         if (_playableDirector != null && _playableDirector.state == PlayState.Playing)
         {
            _savedPlayableTime = _playableDirector.time;
            _shouldRestorePlayableTime = true;
            _playableDirector.Pause();
         }
      }

      public void OnGameResumed()
      {
         _isPaused = false;
      }

      private void OnEnable()
      {
         ResumePlayableDirector();
      }

      private void ResumePlayableDirector()
      {
         if (_shouldRestorePlayableTime && _playableDirector != null)
         {
            // Evaluate applies the restored time before Play continues from it.
            _playableDirector.time = _savedPlayableTime;
            _playableDirector.Evaluate();
            _playableDirector.Play();
            _shouldRestorePlayableTime = false;
         }
      }
   }
}
