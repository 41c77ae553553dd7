/*
 * Shows the player's position as text, for example "3/8", and raises UnityEvents when it changes.
 * RankingInitialized builds the "/total" suffix once the base class knows the racer count. Each
 * LateUpdate reads the filtered rank and redraws the labels only when the rank differs from the
 * last one drawn.
 */
using Drasario.Core.Game;
using System.Text;
using Drasario.Racing.Racer;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Racing.Race.UI
{
    public class UIRacerTextRanking : IUIRacerRanking
    {
        [SerializeField] private string _totalRacerPrefixString = "/";

        [SerializeField] private TextMeshProUGUI _currentRankText;
        
        [SerializeField] private TextMeshProUGUI _totalRacerText;

        [SerializeField] private TextMeshProUGUI _currentRankAndtotalRacerText;

        [Header("Events")]
        [SerializeField] private UnityEvent _onPositionChanged = default;

        [SerializeField] private UnityEvent _onFirstPosition = default;
        
        
        /// <summary>
        /// No rank can equal this starting value, so the first update after initialization always
        /// draws and fires an event.
        /// </summary>
        private int _lastRankValue = int.MinValue;
        private string _endString = string.Empty;
        private StringBuilder _stringBuilder = new StringBuilder();

        protected override void RankingInitialized()
        {
            // With prefix "/" and 8 racers, this builds "/8"; a rank of 3 later gives "3/8".
            _endString = _totalRacerPrefixString + TotalRacersCount;
            if (_totalRacerText != null)
            {
                _totalRacerText.text = _endString;
            }
        }

        protected override void OnDestroy()
        {
            _stringBuilder = null;
            base.OnDestroy();
        }

        protected override void LateUpdate()
        {
            // The base call goes first so the limiter advances before the rank is read.
            base.LateUpdate();
            
            if (!Initialized)
            {
                return;
            }

            UpdateUIIfNeeded();
        }

        private void UpdateUIIfNeeded()
        {
            int rank = GetPlayerRank();
            if (rank != _lastRankValue)
            {
                _lastRankValue = rank;

                // Each change fires exactly one event: the first-position event for rank 1, and
                // the position-changed event for any other rank, including 0.
                if (_onPositionChanged != null && _lastRankValue != 1)
                {
                    _onPositionChanged.Invoke();
                }
                
                if (_onFirstPosition != null && _lastRankValue == 1)
                {
                    _onFirstPosition.Invoke();
                }
                
                if (_currentRankText != null)
                {
                    _currentRankText.text = rank.ToString();
                }

                if (_currentRankAndtotalRacerText != null)
                {
                    _stringBuilder.Length = 0;
                    _stringBuilder.Append(rank.ToString());
                    _stringBuilder.Append(_endString);
                    _currentRankAndtotalRacerText.text = _stringBuilder.ToString();
                }
            }
        }
    }
}
