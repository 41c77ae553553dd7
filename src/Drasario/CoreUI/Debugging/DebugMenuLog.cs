/*
 * Log widget with an empty label. Init, Clear and AddLine discard their arguments, including the
 * default 20-line limit and the timestamp flag.
 */
using Drasario.Common;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuLog : IDebugMenuLog
	{
		public override string Label => string.Empty;

		public override void Init(string label, int maxLines = 20, bool displayTimeStamp = true)
		{
		}

		public override void Clear()
		{

		}

		public override void AddLine(string line)
		{
		}
	}
}
