/*
 * Primary paint settings that target materials whose names contain Car_os_, Car_osp_ or Car_osl_.
 */
namespace Drasario.Racing.Catalogs
{
    public class PaintBodyPrimarySettings : PaintPrimarySettings
    {
        private static readonly string[] PAINTABLE_MATERIAL_NAMES = new[] { "Car_os_", "Car_osp_", "Car_osl_" };

        public override string[] GetPaintableMaterialNames()
        {
            return PAINTABLE_MATERIAL_NAMES;
        }
    }
}
