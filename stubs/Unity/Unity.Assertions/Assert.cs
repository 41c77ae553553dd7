// Stand-in for Unity.Collections' Unity.Assertions (Assert): not the package; checks that throw on failure.
using System;
using System.Collections.Generic;

namespace Unity.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition) { if (!condition) throw new InvalidOperationException("Assertion failed"); }
        public static void IsTrue(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
