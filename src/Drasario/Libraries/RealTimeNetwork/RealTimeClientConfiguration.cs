/*
 * Holds the timeout, retry and time-sync settings for a real-time client, starting from the
 * defaults above; callers obtain an instance only through DefaultConfiguration and may then change
 * any public field.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
	public class RealTimeClientConfiguration
	{
		private const ulong DEFAULT_CONNECTION_TIMEOUT_MS = 15000;
		private const ulong DEFAULT_TIMEOUT_MS = 5000;
		private const ushort DEFAULT_MAXIMUM_RETRIES = 10;
		private const int DEFAULT_TIME_SYNC_SEND_INTERVAL_MS = 500;
		private const int DEFAULT_TIME_SYNC_MAX_NUMBER_OF_ATTEMPTS = 10;

		public ulong ConnectionTimeoutMs = DEFAULT_CONNECTION_TIMEOUT_MS;
		public ulong TimeoutMs = DEFAULT_TIMEOUT_MS;
		public ushort MaximumRetries = DEFAULT_MAXIMUM_RETRIES;

		/// <summary>
		/// Declared ulong although its default is an int constant; 500 widens implicitly.
		/// </summary>
		public ulong TimeSyncSendIntervalMs = DEFAULT_TIME_SYNC_SEND_INTERVAL_MS;
		public int TimeSyncMaxNumberOfAttempts = DEFAULT_TIME_SYNC_MAX_NUMBER_OF_ATTEMPTS;

		/// <summary>
		/// Private, so outside code cannot use new and must go through DefaultConfiguration.
		/// </summary>
		private RealTimeClientConfiguration() { }

		public static RealTimeClientConfiguration DefaultConfiguration() => new RealTimeClientConfiguration();
	}
}
