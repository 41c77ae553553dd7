/*
 * Declares an empty MonoBehaviour subclass with no members.
 */
using UnityEngine;
namespace Drasario.Neuro
{
    class DummyMonobehavior : MonoBehaviour
    {
    }
}
