/*
 * Base type for objects that compute replacement text; by default each one is valid and has no
 * preview.
 */
namespace Drasario.Core.Formatting.ReplacementString
{
    public abstract class IReplacementString
    {
        public virtual bool IsValid()
        {
            return true;
        }

        public virtual bool CanPreview
        {
            get
            {
                return false;
            }
        }

        public abstract string ComputeText();
    }

}
