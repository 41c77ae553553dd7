/*
 * Component that only stores a serialized, inspector-editable list of floats.
 */
using UnityEngine;
using System.Collections.Generic;

public class MergeMeshesLods : MonoBehaviour {

    public List<float> lods = new List<float>();

}
