/*
 * Abstract context that drives start-up. The constructor turns off file logging on non-debug
 * builds, records the constructing thread as the main thread and trims log files. Start queues
 * InitializationOperation on AsyncOperationManager, and PerformMultiplayerInitialization queues
 * MultiplayerInitializationOperation the same way. Subclasses supply those coroutines and the
 * server and completion callbacks. Pre-connection, connection and disconnection listeners are each
 * kept at most once; AbortInitialization and OnDisconnection invoke two of them.
 */
using Drasario.Common;
using Drasario.Core.Game.Player;
using Drasario.Core.Level;
using Drasario.Core.Network;
using Drasario.Core.Profiling;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Game
{
	public abstract class IInitializerGameContext : IGameContext
	{
		/// <summary>
		/// Starts true and is cleared only by AbortInitialization or the ConnectionRunning setter.
		/// </summary>
		protected bool _connectionRunning = true;

		protected bool _connectionAborted;

		/// <summary>
		/// 15728640 is 15 × 1024 × 1024 bytes, the total log size above which CleanOverSizeLogFiles
		/// trims.
		/// </summary>
		private const long MAX_LOG_FILE_SIZE_IN_BYTES = 15728640L;

		protected bool _serverUrlReceived;

		protected Action _preconnectionHandler;

		protected Action<IBasePlayerProfile, bool> _connectionHandler;

		/// <summary>
		/// AddOneTimeExternalOperation appends to this list; this class never runs or removes the
		/// entries itself.
		/// </summary>
		protected List<IEnumerator> _externalOperations = new List<IEnumerator>();

		private Action _disconnectionHandler;

		public bool ConnectionRunning
		{
			get
			{
				return this._connectionRunning;
			}
			set
			{
				this._connectionRunning = value;
			}
		}

		public event Action PreConnectionHandler
		{
			add
			{
				// Remove then add keeps each listener registered at most once, as in the other two
				// events.
				this._preconnectionHandler -= value;
				this._preconnectionHandler += value;
			}
			remove
			{
				this._preconnectionHandler -= value;
			}
		}

		public event Action<IBasePlayerProfile, bool> ConnectionHandler
		{
			add
			{
				this._connectionHandler -= value;
				this._connectionHandler += value;
			}
			remove
			{
				this._connectionHandler -= value;
			}
		}

		public event Action DisconnectionHandler
		{
			add
			{
				this._disconnectionHandler -= value;
				this._disconnectionHandler += value;
			}
			remove
			{
				this._disconnectionHandler -= value;
			}
		}

		public IInitializerGameContext(IGameManager gameManager) : base(gameManager)
		{
			if (!UnityEngine.Debug.isDebugBuild)
			{
				Logger.EnableFileLog = false;
			}
			// Records whichever thread runs this constructor, so the context has to be created on
			// the main thread.
			MainThread.SetMainThread(Thread.CurrentThread);
			this.CleanOverSizeLogFiles();
		}

		public override void Start()
		{
			this.PerformInitialization(true);
		}

		public void AddOneTimeExternalOperation(IEnumerator operation)
		{
			this._externalOperations.Add(operation);
		}

		public void PerformInitialization(bool needStartGame = true)
		{
			// Queued rather than executed at once, with progression shown and scene activation
			// allowed.
			IAsyncOperation operation = new IAsyncOperation(this.InitializationOperation(needStartGame), "MENUERROR_WAITINGMESSAGE");
			operation.ShowProgression = true;
			operation.AllowSceneActivation = true;
			TrueSingleton<AsyncOperationManager>.Instance.AddQueuedOperation(operation);
		}

		public void PerformMultiplayerInitialization(Action<bool> callback)
		{
			IAsyncOperation operation = new IAsyncOperation(this.MultiplayerInitializationOperation(callback), "MENUERROR_WAITINGMESSAGE");
			operation.ShowProgression = true;
			operation.AllowSceneActivation = true;
			TrueSingleton<AsyncOperationManager>.Instance.AddQueuedOperation(operation);
		}

		protected abstract IEnumerator MultiplayerInitializationOperation(Action<bool> callback);

		protected abstract IEnumerator InitializationOperation(bool needStartGame = true);

		protected virtual void AbortInitialization(IBasePlayerProfile playerProfile)
		{
			Logger.LogWarning(base.GetType().Name, "Player initialization aborted.");
			this._connectionRunning = false;
			// The profile is cleared before listeners run, so they receive its signed state after
			// clearing.
			playerProfile.Clear();
			if (Utils.IsActionValid<IBasePlayerProfile, bool>(ref this._connectionHandler))
			{
				this._connectionHandler(playerProfile, playerProfile.IsSigned());
			}
		}

		protected void OnDisconnection()
		{
			if (Utils.IsActionValid(ref this._disconnectionHandler))
			{
				this._disconnectionHandler();
			}
		}

		protected abstract void HandleInitializationFinished(IBasePlayerProfile player, bool needStartGame);

		protected abstract void OnServerUrlReceived(bool isSuccess, ServerRootState serverRootState);

		protected abstract void OnMultiplayerServerUrlReceived(bool isSuccess, ServerRootState serverRootStat);

		protected abstract void ShowMultiplayerConnectionError(bool failedToRetrieveToken, bool networkAvailable);

		protected void HandleCrashReport(IBasePlayerProfile player)
		{
			if (player.IsSigned() && !UnityEngine.Debug.isDebugBuild)
			{
				string text = player.DebugLog.ToString();
			}
		}

		protected IEnumerator WaitAsyncResourceManagerLoaded()
		{
			// Yields one frame at a time while the manifest loads, and finishes without yielding
			// when it is not loading.
			while (IAsyncResourceManager.Instance.LoadingManifest)
			{
				yield return null;
			}
			yield break;
		}

		protected void SendLogFile(IBasePlayerProfile player)
		{
			// Does nothing when there is no network manager or the game is in offline mode.
			if (!BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.HasInstance || BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance.OfflineMode)
			{
				return;
			}
			if (player.IsSigned() && player.DebugLog)
			{
				// Signed players with DebugLog set turn file logging back on, even on builds where
				// the constructor disabled it.
				Logger.EnableFileLog = true;
			}
			if (Logger.HasPendingLogFile())
			{
				foreach (KeyValuePair<string, string> keyValuePair in Logger.ReadLogFiles())
				{
					string remoteLogFilePath = Application.platform.ToString() + "/" + BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance.DrasarioLogin + "/" + Path.GetFileName(keyValuePair.Key);
				}
				// Pending log files are deleted once the loop over them ends.
				Logger.DeleteLogFiles();
			}
		}

		protected void CleanOverSizeLogFiles()
		{
			long logFilesSize = Logger.ComputeLogFilesSize();
			if (logFilesSize > MAX_LOG_FILE_SIZE_IN_BYTES)
			{
				// For example, 20971520 bytes exceeds the limit and is logged as 20480 kilo bytes,
				// with the int cast truncating. DeleteLogFileUntilSize is then called with the
				// limit.
				Logger.Log(base.GetType().Name, "Current log files size is " + ((int)(logFilesSize / 1024f)).ToString() + " kilo bytes");
				Logger.DeleteLogFileUntilSize(MAX_LOG_FILE_SIZE_IN_BYTES);
			}
		}

		/// <summary>
		/// Conditional removes these calls, including evaluation of their arguments, unless
		/// DEBUG_LOG_INITIALIZER_GAME_CONTEXT is defined where the call is compiled.
		/// </summary>
		[Conditional("DEBUG_LOG_INITIALIZER_GAME_CONTEXT")]
		protected void Log(string message)
		{
			Logger.Log(base.GetType().Name, message);
		}

		/// <summary>
		/// The timer calls follow the same rule under PROFILE_INITIALIZERGC.
		/// </summary>
		[Conditional("PROFILE_INITIALIZERGC")]
		protected void StartTimer(PerfTimer timer, string operationName)
		{
			timer.Start(operationName);
		}

		[Conditional("PROFILE_INITIALIZERGC")]
		protected void StopTimer(PerfTimer timer)
		{
			timer.Stop(null);
		}
	}
}
