/*
 * Logger tag types that label store log messages, with a nested tag for login.
 */
using Drasario.Common;

namespace Drasario.StoreCommon
{
	public class StoreTag : ILoggerTag
	{
		public class LoginTag : ILoggerTag { }
	}
}
