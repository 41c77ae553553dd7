// Stand-in for Unity's UI package (UnityEngine.UI.MaskableGraphic): not the engine; a Graphic that masks could
// clip; with no mask drawn its material is used as is.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        protected MaskableGraphic() { }

        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }
}
