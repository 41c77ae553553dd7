/*
 * Reference count of UI blur users: Register adds one, Unregister subtracts one but never goes
 * below zero, and blur is drawn while the count is above zero.
 */
using static Unity.Mathematics.math;

namespace Drasario.Graphics.PostProcessing
{
    public static class UIBlurManager
    {
        private static int _refCount = 0;
        
        public static bool ShouldDrawUIBlur => _refCount > 0;

        public static void Register()
        {
            ++_refCount;
        }

        public static void Unregister()
        {
            _refCount = max(_refCount - 1, 0);
        }
    }
}
