/*
 * Declares an empty logger tag type with only a parameterless constructor.
 */
using Drasario.Common;

namespace Drasario.Libraries.Network
{
	public class NetworkRuntimeLoggerTags : ILoggerTag
	{
		public NetworkRuntimeLoggerTags() { }
	}
}
