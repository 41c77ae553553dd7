/*
 * Scene component whose material and bounds feed its managed DecalData; the material reference is
 * copied into the data before every base apply and enable, so the manager sees the current asset.
 */
using UnityEngine;

namespace Drasario.Graphics
{
  [ExecuteAlways, DisallowMultipleComponent]
  public class      DrasarioDecal : GraphicsObjectComponent<DecalManager, DecalData, DrasarioDecal>
  {
    [SerializeField, HideInInspector]
    private DrasarioDecalMaterial      _material;

    public DrasarioDecalMaterial      Material
    {
      get => _material;
      set => _material = value;
    }

    public void         SetBounds(Vector3 offset, Vector3 size)
    {
      Data.offset = offset;
      Data.size = size;
      ApplyModifications();
    }

    public override void    ApplyModifications()
    {
      Data.material = _material;
      base.ApplyModifications();
    }

    protected override void OnEnable()
    {
      Data.material = _material;
      base.OnEnable();
    }
  }
}
