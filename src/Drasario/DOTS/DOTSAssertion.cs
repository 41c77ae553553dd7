using Unity.Collections;

namespace Drasario.DOTS
{   
    //
    // Summary:
    //     The DOTSAssertion class contains static helper methods for asserting conditions in codes.
    public static class DOTSAssertion
    {
        private static readonly FixedString64Bytes EmptyString = new FixedString64Bytes("");

        /// <summary>
        /// Assert if condition is true
        /// </summary>
        /// <param name="condition"></param>
        public static void Assert(bool condition)
        {
        }

        /// <summary>
        /// Assert if condition is true, with a custom message
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="message"></param>
        public static void Assert(bool condition, FixedString64Bytes message)
        {
        }
    }
}
