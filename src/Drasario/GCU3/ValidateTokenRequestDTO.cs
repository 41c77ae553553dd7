/*
 * Serializable data object holding a single token string.
 */
using UnityEngine;

namespace Drasario.GCU3 {
	[System.Serializable]
	public class ValidateTokenRequestDTO
	{
	    public string token;
	}
}
