/*
 * Keeps a signed-in session alive while the component is enabled. OnEnable starts two untracked
 * loops that share one cancellation source: one sends a keep-alive request every 285000 ms, and
 * the other checks the network manager each second for offline mode or the Offline state. When
 * that check sees offline, it disables the component, and OnDisable cancels the keep-alive loop.
 */
using Drasario.Core.Network;
using System.Threading;
using System.Threading.Tasks;

namespace Drasario.GCU3.Network
{
	public class GCU3NetworkKeepAliveComponent : Singleton<GCU3NetworkKeepAliveComponent>
	{
		private GCU3NetworkManager _networkManager;
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// 285000 ms is 4 minutes 45 seconds between requests.
		/// </summary>
		private const int KEEP_ALIVE_DELAY_MS = 285000;
		private const int ISOFFLINE_DELAY_MS = 1000;

		protected override void Awake()
		{
			base.Awake();
			_networkManager = BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance as GCU3NetworkManager;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			_networkManager = null;
			_cancellationTokenSource = null;
		}

		void OnEnable()
		{
			_cancellationTokenSource = new CancellationTokenSource();
			_ = KeepAliveAsync(_cancellationTokenSource.Token);
			_ = IsOfflineAsync(_cancellationTokenSource.Token);

		}
		void OnDisable()
		{
			_cancellationTokenSource.Cancel();
			_cancellationTokenSource.Dispose();
		}

		private async Task IsOfflineAsync(CancellationToken cancellationToken)
		{
			while (true)
			{
				// GCU3NetworkManager.CurrentNetworkState always returns Offline, so this exits on
				// the first pass.
				if (_networkManager.OfflineMode || _networkManager.CurrentNetworkState == GCU3NetworkManagerState.Offline)
				{
					break;
				}

				await Task.Delay(ISOFFLINE_DELAY_MS, cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();
			}

			// Disabling runs OnDisable, which cancels the other loop; a later OnEnable builds a
			// fresh source.
			enabled = false;
		}

		private async Task KeepAliveAsync(CancellationToken cancellationToken)
		{
			while (true)
			{
				await Task.Delay(KEEP_ALIVE_DELAY_MS, cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();

				// When not signed in, this round sends nothing and a full delay starts again.
				if (!BaseSceneSingleton<INetworkManager, SingletonNotAutoCreatable>.Instance.IsSignedIn)
				{
					continue;
				}

				var _ = await new KeepAliveRequest().Perform();

				cancellationToken.ThrowIfCancellationRequested();
			}
		}
	}
}
