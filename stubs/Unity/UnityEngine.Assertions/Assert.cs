// Stand-in for the Unity engine (UnityEngine.Assertions.Assert): not the engine; a failed assertion logs an
// assertion message.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
        static void Fail(string message) { Debug.LogAssertion(message); }

        public static void IsTrue(bool condition) { if (!condition) Fail("Value was False"); }

        public static void IsNotNull<T>(T value) where T : class
        {
            bool isNull = value is Object o ? o == null : value == null;
            if (isNull) Fail("Value was Null");
        }
    }
}
