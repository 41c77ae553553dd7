/*
 * Holds the HTTP method names as string constants, usable as the verb string for Send.
 */
namespace Drasario.Libraries.Network
{
	public static class HttpVerb {
		public const string POST = "POST";
		public const string GET = "GET";
		public const string PUT = "PUT";
		public const string HEAD = "HEAD";
		public const string DELETE = "DELETE";
	}
}
