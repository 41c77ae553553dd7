/*
 * Caps how far AI opponents running ahead of the single human player may press the engine pedal,
 * based on how far ahead of the player they are. When the race starts, OnRaceStarted finds the
 * sibling racers, ranking and racing-line modules, requires exactly one player, seeds each AI's
 * gap to the player, and gives each ranked entity a 1.0 cap in the unmanaged RubberbandingSystem.
 * Update runs WaitForDelay, which enables the module once ActivatedDelay seconds have passed since
 * that start. From then on, each FixedUpdate smooths each leading opponent's gap and writes a cap
 * chosen by rank index and distance into the system. The smoothed gaps and the caps from the
 * latest step stay readable through two dictionary properties.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.GCU3.Dynamics.Rubberbanding;
using Drasario.GCU3.RaceMode;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Unity.Collections;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Dynamics.Rubberbanding
{
public sealed class RubberbandingGameModeModule : IRaceModeModule
{
    /// <summary>
    /// Per-rank cap curves, smoothing coefficient and activation delay; set in the constructor and
    /// nulled by Delete.
    /// </summary>
    RubberbandingGameModeModuleParameters _parameters;

    /// <summary>
    /// Both module references are resolved in OnRaceStarted rather than in the constructor, so they
    /// stay null until a race has started.
    /// </summary>
    RacersManagementModule _racersManagementModule;
    RaceModeRankingModule  _raceModeRankingModule;

    /// <summary>
    /// Refilled from the racers module each time the player's distance is read; after a successful
    /// setup it holds exactly one racer.
    /// </summary>
    List<IRacer> _players;
    List<IRacer> _ais;

    Unity.Entities.World _world;

    /// <summary>
    /// Looked up once in the constructor; each write to the system takes a fresh ref through this
    /// handle.
    /// </summary>
    Unity.Entities.SystemHandle _rubberbandingSystemHandle;

    /// <summary>
    /// Converts a difference of normalized distances into a track distance; stays 0 until
    /// OnRaceStarted reads it from the racing-line module.
    /// </summary>
    float _trackLength;

    /// <summary>
    /// Gates ApplyRubberbandingOnAIs; it is reset to false at race start and set only by
    /// WaitForDelay.
    /// </summary>
    bool _isInitialized;
    /// <summary>
    /// -1 is the sentinel for "no race start recorded", which keeps WaitForDelay from ever enabling
    /// the module.
    /// </summary>
    float _startTime;


    /// <summary>
    /// Smoothed gap of each AI to the player in track-length units, positive when the AI is ahead;
    /// carried across fixed steps as the base for the next correction.
    /// </summary>
    Dictionary<IRacer, float> _lastEffectiveDistancesPerAI;
    /// <summary>
    /// Cap written for each opponent during the latest fixed step only; it is emptied at the start
    /// of every step.
    /// </summary>
    Dictionary<IRacer, float> _maxPedalPerAI;

    public Dictionary<IRacer, float>  LastEffectiveDistancesPerAI { get => _lastEffectiveDistancesPerAI; }
    public Dictionary<IRacer, float> MaxPedalPerAI { get => _maxPedalPerAI; }

    public RubberbandingGameModeModule(IGameMode gameMode, RubberbandingGameModeModuleParameters parameters) : base(gameMode)
    {
        _parameters = parameters;

        _world = CommonDOTSManager.Instance.GetMainWorld();

        _players = new List<IRacer>();
        _ais     = new List<IRacer>();

        _rubberbandingSystemHandle = _world.Unmanaged.GetExistingUnmanagedSystem<RubberbandingSystem>();

        _trackLength = 0.0f;

        _isInitialized = false;
        _startTime     = -1.0f;

        _lastEffectiveDistancesPerAI = new Dictionary<IRacer, float>();
        _maxPedalPerAI               = new Dictionary<IRacer, float>();
    }

    /// <summary>
    /// Both loops are needed: Update drives the activation timer and FixedUpdate applies the caps.
    /// </summary>
    public override bool HasFixedUpdate => true;
    public override bool HasUpdate      => true;

    public override void OnGameModeStart()
    {
        base.OnGameModeStart();
        // Subscribing here and unsubscribing in OnGameModeStop keeps OnRaceStarted attached only
        // while the game mode runs.
        RaceMode.RaceStarted += OnRaceStarted;
    }

    public override void OnGameModeStop()
    {
        RaceMode.RaceStarted -= OnRaceStarted;
        base.OnGameModeStop();
    }

    /// <summary>
    /// Drops every reference and empties the collections; the module is not meant to be updated
    /// afterwards.
    /// </summary>
    public sealed override void Delete()
    {
        _parameters = null;

        _racersManagementModule = null;
        _raceModeRankingModule = null;
        _world = null;

        _players?.Clear();
        _players = null;
     
        _ais?.Clear();
        _ais = null;
        
        _lastEffectiveDistancesPerAI?.Clear();
        _lastEffectiveDistancesPerAI = null;

        _maxPedalPerAI?.Clear();
        _maxPedalPerAI = null;

        base.Delete();
    }

    public override void Update(float deltaTime)
    {
        base.Update(deltaTime);
        WaitForDelay();
    }

    public override void FixedUpdate(float fixedDeltaTime)
    {
        base.FixedUpdate(fixedDeltaTime);
        ApplyRubberbandingOnAIs();
    }

    void ApplyRubberbandingOnAIs()
    {
        // Nothing is written before the activation delay has elapsed, before the race starts, or
        // while paused, so the caps set by ResetAiPedal stay in force during those periods.
        if (_isInitialized == false || RaceMode.IsRaceStarted == false || GameMode.IsGamePaused == true)
            return;

        // Taken by ref so the calls below change the system's own state rather than a copy of the
        // struct.
        ref RubberbandingSystem rubberbandingSystem = ref _world.Unmanaged.GetUnsafeSystemRef<RubberbandingSystem>(_rubberbandingSystemHandle);

        // The system's map is emptied each step, so only racers processed in this loop carry a cap
        // written this step.
        rubberbandingSystem.ClearMaxEnginePedalPositionPerEntityMap();
        _maxPedalPerAI.Clear();

        float playerDistance           = GetPlayerNormalizedDistance();
        // Index 0 is valid because OnRaceStarted refuses to enable the module unless exactly one
        // player exists.
        IRacer playerRacer             = _players[0];
        int    playerRacerRankingIndex = _raceModeRankingModule.Ranking.PlayerActiveIndex;

        NativeArray<LiveRanking.RacerDistanceData> currentDistancesRecord = _raceModeRankingModule.Ranking.RacersRacerDistanceData;

        int distancesRecordListLenght = currentDistancesRecord.Length;

        // Only entries before the player's index in the ranking record are processed, and i is
        // passed on as the rank index that selects the cap curve.
        for (int i = 0; i < playerRacerRankingIndex; i++)
        {
            LiveRanking.RacerDistanceData racerDistanceData = currentDistancesRecord[i];
            IRacer currentOpponent = _raceModeRankingModule.Ranking.GetRacerFormRacerDistanceData(racerDistanceData);

            // Guards against the player's own entry in case it falls within the range.
            if (playerRacer == currentOpponent)
                continue;

            // Example: an opponent at normalized 0.55, the player at 0.50 and a track length of
            // 2000 give a raw gap of 100 ahead.
            float distanceAhead_Unsmoothed = (racerDistanceData.normalizedDistance - playerDistance) * _trackLength;

            // The opponent must have been seeded by InitializeDistancesPerAI; the dictionary
            // indexer throws KeyNotFoundException for a racer that was not.
            float lastDistanceAhead = _lastEffectiveDistancesPerAI[currentOpponent];

            // Proportional smoothing: with a last gap of 10, a raw gap of 20 and a coefficient of
            // 0.1, the error is 10 and the smoothed gap becomes 11; a coefficient of 1 jumps
            // straight to the raw gap.
            float distanceError = distanceAhead_Unsmoothed - lastDistanceAhead;

            //corrected distance used for the RaceGame
            float distanceAhead_Smoothed = lastDistanceAhead + distanceError * _parameters.DistanceProportionalCorrectionCoefficent;

            // Curve for rank index i evaluated at the smoothed gap; indices beyond the configured
            // list yield 1.0.
            float maxPedalPosition       = _parameters.GetMaxEnginePedalPositionByIndex(i, distanceAhead_Smoothed);

            rubberbandingSystem.AddMaxEnginePedalPositionToEntity(racerDistanceData.entity, maxPedalPosition);
            // Stored so the next fixed step smooths from this value instead of from the raw gap.
            _lastEffectiveDistancesPerAI[currentOpponent] = distanceAhead_Smoothed;

            // The dictionary was cleared at the top of the step, so each opponent is added at most
            // once per step.
            _maxPedalPerAI.TryAdd(currentOpponent, maxPedalPosition);
        }
    }

    /// <summary>
    /// Setup order matters: the track length must be known before gaps are seeded, and the start
    /// time is written last. Each early return skips the rest, including the new start time.
    /// </summary>
    void OnRaceStarted()
    {
        GameMode.TryGetFirstModuleOfType<RacersManagementModule>(out _racersManagementModule);
        GameMode.TryGetFirstModuleOfType<RaceModeRankingModule>(out _raceModeRankingModule);
        // Unlike the other two lookups, this one has no field; it is needed only here for the
        // track length.
        if(GameMode.TryGetFirstModuleOfType<GCU3RacingLineManagementModule>(out var racingLineManagementModule) == false)
        {
            Debug.LogError("Can't apply rubberbanding on AIs because GCU3RacingLineManagementModule is null.");
            return;
        }

        if (_racersManagementModule == null)
        {
            Debug.LogError("Can't apply rubberbanding on AIs because RacersManagementModule is null.");
            return;
        }

        if (_raceModeRankingModule == null)
        {
            Debug.LogError("Can't apply rubberbanding on AIs because RaceModeRankingModule is null.");
            return;
        }

        _players.Clear();
        ((IRacersManagementModule)_racersManagementModule).GetPlayerRacers(ref _players);

        int playersCount = _players.Count;

        if (playersCount == 0)
        {
            Debug.LogWarning("Can't apply rubberbanding : no player found.");
            return;
        }

        // Until I haven't a way to determine that a AI racing car is at the same distance in the same lane than a player, it's not subject or rubberbanded
        // Thus, I don't want to run the rubberbanding module when there are more than 1 player.
        if (playersCount > 1)
        {
            Debug.LogWarning("Can't apply rubberbanding on multiplayers mode. " + playersCount + " players have been found.");
            return;
        }

        // Read before InitializeDistancesPerAI, which scales every seeded gap by it.
        _trackLength = racingLineManagementModule.GetTrackLength();

        // Clearing first lets TryAdd in InitializeDistancesPerAI succeed when a new race starts
        // with the same racers.
        _lastEffectiveDistancesPerAI.Clear();
        _maxPedalPerAI.Clear();

        InitializeDistancesPerAI();

        ResetAiPedal();

        // Starts the activation timer; WaitForDelay compares Time.time against this value.
        _startTime = Time.time;
        // Forced back to false so a restarted race waits out the delay again before caps are
        // applied.
        _isInitialized = false;
    }

    /// <summary>
    /// Refills _players on every call, so it reflects the racers module at that moment, and returns
    /// the first player's normalized distance.
    /// </summary>
    float GetPlayerNormalizedDistance()
    {
        _players.Clear();
        ((IRacersManagementModule)_racersManagementModule).GetPlayerRacers(ref _players);

        IRacer player = _players[0];

        // Value throws InvalidOperationException if the ranking has no distance data for the
        // player.
        return _raceModeRankingModule.Ranking.GetRacerDistanceDataFromRacer(player).Value.normalizedDistance;
    }

    /// <summary>
    /// Clears all caps and gives each entry of the ranking's distance record a cap of 1.0, so
    /// racers start unconstrained until rubberbanding activates.
    /// </summary>
    void ResetAiPedal()
    {
        ref RubberbandingSystem rubberbandingSystem = ref _world.Unmanaged.GetUnsafeSystemRef<RubberbandingSystem>(_rubberbandingSystemHandle);

        rubberbandingSystem.ClearMaxEnginePedalPositionPerEntityMap();

        var aiDistancesRecord = _raceModeRankingModule.Ranking.RacersRacerDistanceData;

        for (int i = 0, n = aiDistancesRecord.Length; i < n; i++)
        {
            rubberbandingSystem.AddMaxEnginePedalPositionToEntity(aiDistancesRecord[i].entity, 1.0f);
        }
    }

    /// <summary>
    /// Seeds each AI's gap from its raw position, so the first smoothing step starts from the real
    /// gap rather than from zero.
    /// </summary>
    void InitializeDistancesPerAI()
    {
        float player_distance = GetPlayerNormalizedDistance();

        _ais.Clear();
        ((IRacersManagementModule)_racersManagementModule).GetAIRacers(ref _ais);

        for (int i = 0, n = _ais.Count; i < n; i++)
        {
            float distance = (_raceModeRankingModule.Ranking.GetRacerDistanceDataFromRacer(_ais[i]).Value.normalizedDistance - player_distance) * _trackLength;

            // A racer listed twice by the racers module fails TryAdd; the error is logged and its
            // first gap is kept.
            if(_lastEffectiveDistancesPerAI.TryAdd(_ais[i], distance) == false)
            {
                Debug.LogError("Rubberbanding module : couldn't add AI " + _ais[i] + " in dictionary that buffer distances from player.");
            }
        }
    }

    /// <summary>
    /// Latches _isInitialized once. Example: with a start at 10 s and a delay of 2 s, it stays
    /// false up to 12 s and becomes true on the first Update after that.
    /// </summary>
    void WaitForDelay()
    {
        if (_isInitialized == true || _startTime == -1.0f || Time.time - _startTime <= _parameters.ActivatedDelay)
            return;

        _isInitialized = true;
    }
}
}
