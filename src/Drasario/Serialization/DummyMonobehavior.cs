/*
 * Empty internal MonoBehaviour that adds no fields or behaviour.
 */
using UnityEngine;

namespace Drasario.Serialization
{
	internal class DummyMonobehavior : MonoBehaviour
	{
	}
}
