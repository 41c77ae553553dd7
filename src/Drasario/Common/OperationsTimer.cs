using System.Diagnostics;

using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// This component can be used to measure the time taken for different operations to complete.
	/// This is a lightweight class, you can leave it compiled in your release build - is not for live versions.
	/// To make the calls to this functions not performed in release builds use the "OPERATIONS_TIMER" conditional compilation symbol.
	/// </summary>
	public class OperationsTimer : MonoBehaviour
	{
		#region Member Functions Public
		/// <summary>
		/// With Conditional, calls and their argument expressions are removed unless
		/// OPERATIONS_TIMER is defined where the call is compiled. The bodies are empty either way.
		/// </summary>
		[Conditional("OPERATIONS_TIMER")]
		public static void	Clear()
		{}

		[Conditional("OPERATIONS_TIMER")]
		public static void	Push(string name, string contextName = "")
		{}

		[Conditional("OPERATIONS_TIMER")]
		public static void	Pop(string contextName = "")
		{}

		[Conditional("OPERATIONS_TIMER")]
		public static void	PopAndPush(string name, string contextName = "")
		{}
		#endregion
	}
}
