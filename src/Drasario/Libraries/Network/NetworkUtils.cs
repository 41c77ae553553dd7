/*
 * Splits a URL into scheme, host and port strings using one shared regex.
 */
using UnityEngine;
using System.Text.RegularExpressions;
namespace Drasario.Libraries.Network
{
   public static class NetworkUtils
	{
		public static readonly Regex hostPattern = new Regex(@"(?<protocole>\w+)://(?<host>[^(:|/)]+)(:(?<port>\d+)|/).*");
		public static void ExtractUrlInformation(string url, out string host, out string protocole, out string port)
		{
			var match = hostPattern.Match(url);
			host = match.Groups["host"].Value;
			port = match.Groups["port"].Value;
			protocole = match.Groups["protocole"].Value;
		}
	}
}
