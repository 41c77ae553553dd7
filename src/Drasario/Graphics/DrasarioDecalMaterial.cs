/*
 * Stores decal material data as an asset; Data returns the serialized struct by reference, so
 * edits through it change the asset's field in place.
 */
using System;
using UnityEngine;
using Drasario.Streaming;
using Drasario.Serialization;

namespace Drasario.Graphics
{
  public class      DrasarioDecalMaterial : ScriptableObject
  {
    public ref DecalMaterialData    Data => ref _data;

    [SerializeField]
    private DecalMaterialData       _data = DecalMaterialData.Default;

    [SerializeField, Range(0, 1)]
    private float   _baseColorOpacity = 1;
    [SerializeField, Range(0, 1)]
    private float   _mraoOpacity = 1;
    [SerializeField, Range(0, 1)]
    private float   _normalOpacity = 1;
  }
}
