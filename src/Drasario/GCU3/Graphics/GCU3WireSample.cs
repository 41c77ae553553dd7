/*
 * Holds inspector settings for one wire between two objects: endpoints, material index, sag
 * factor, target renderer, and a stored wire index that starts at -1.
 */
using UnityEngine;

namespace Drasario.GCU3.Graphics
{
    [ExecuteInEditMode]
    public class GCU3WireSample : MonoBehaviour
    {
        [SerializeField] public GameObject Input;
        [SerializeField] public GameObject Output;
        [SerializeField] public int MaterialIndex;
        [SerializeField] public float HangingFactor;
        [SerializeField] public GCU3WireRenderer WireController;
        
        [SerializeField, HideInInspector] private int instanceId;
        [SerializeField] private int _wireIndex = -1;
    }
}
