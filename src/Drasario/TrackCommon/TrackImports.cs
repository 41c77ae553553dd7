using System.Runtime.InteropServices;

using UnityEngine;

namespace Drasario.TrackCommon
{	
	public static class TrackImports
	{
#if UNITY_IOS && !UNITY_EDITOR
        public static void Activate() { _InitNBrouter4Native(); }
    
        [DllImport ("__Internal")]
        private static extern void _InitNBrouter4Native();
#endif

		public const string DLLName = "__Internal";
	}
}
