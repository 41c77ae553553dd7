// Stand-in for the Unity engine (UnityEngine.Assertions.Assert, AssertionException): not the engine; a failed
// assertion logs an assertion message (or throws when raiseExceptions is set).
using System;
using System.Collections.Generic;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        readonly string m_UserMessage;
        public AssertionException(string message, string userMessage) : base(message) { m_UserMessage = userMessage; }
        public override string Message => m_UserMessage == null ? base.Message : base.Message + "\n" + m_UserMessage;
    }

    public static class Assert
    {
        public static bool raiseExceptions = false;

        static void Fail(string message, string userMessage)
        {
            if (raiseExceptions) throw new AssertionException(message, userMessage);
            if (message == null) message = "Assertion has failed\n";
            if (userMessage != null) message = userMessage + "\n" + message;
            Debug.LogAssertion(message);
        }

        public static void IsTrue(bool condition) { if (!condition) Fail("Value was False", null); }
        public static void IsTrue(bool condition, string message) { if (!condition) Fail("Value was False", message); }
        public static void IsFalse(bool condition) { if (condition) Fail("Value was True", null); }
        public static void IsFalse(bool condition, string message) { if (condition) Fail("Value was True", message); }

        public static void AreApproximatelyEqual(float expected, float actual) => AreApproximatelyEqual(expected, actual, null, 0.00001f);
        public static void AreApproximatelyEqual(float expected, float actual, string message) => AreApproximatelyEqual(expected, actual, message, 0.00001f);
        public static void AreApproximatelyEqual(float expected, float actual, float tolerance) => AreApproximatelyEqual(expected, actual, null, tolerance);
        public static void AreApproximatelyEqual(float expected, float actual, float tolerance, string message) => AreApproximatelyEqual(expected, actual, message, tolerance);
        static void AreApproximatelyEqual(float expected, float actual, string message, float tolerance)
        {
            if (Math.Abs(actual - expected) > tolerance) Fail($"Values are not close enough.\nExpected: {expected} == {actual}", message);
        }
        public static void AreNotApproximatelyEqual(float expected, float actual) { if (Math.Abs(actual - expected) <= 0.00001f) Fail("Values are close.", null); }
        public static void AreNotApproximatelyEqual(float expected, float actual, string message) { if (Math.Abs(actual - expected) <= 0.00001f) Fail("Values are close.", message); }
        public static void AreNotApproximatelyEqual(float expected, float actual, float tolerance) { if (Math.Abs(actual - expected) <= tolerance) Fail("Values are close.", null); }
        public static void AreNotApproximatelyEqual(float expected, float actual, float tolerance, string message) { if (Math.Abs(actual - expected) <= tolerance) Fail("Values are close.", message); }

        static bool Same<T>(T expected, T actual)
        {
            if (expected is Object eo || actual is Object) return (expected as Object) == (actual as Object);
            return EqualityComparer<T>.Default.Equals(expected, actual);
        }
        public static void AreEqual<T>(T expected, T actual) => AreEqual(expected, actual, null);
        public static void AreEqual<T>(T expected, T actual, string message) { if (!Same(expected, actual)) Fail($"Values are not equal.\nExpected: {expected} == {actual}", message); }
        public static void AreEqual<T>(T expected, T actual, string message, IEqualityComparer<T> comparer) { if (!comparer.Equals(actual, expected)) Fail($"Values are not equal.\nExpected: {expected} == {actual}", message); }
        public static void AreEqual(Object expected, Object actual, string message) { if (actual != expected) Fail($"Values are not equal.\nExpected: {expected} == {actual}", message); }
        public static void AreNotEqual<T>(T expected, T actual) => AreNotEqual(expected, actual, null);
        public static void AreNotEqual<T>(T expected, T actual, string message) { if (Same(expected, actual)) Fail($"Values are equal.\nExpected: {expected} != {actual}", message); }
        public static void AreNotEqual<T>(T expected, T actual, string message, IEqualityComparer<T> comparer) { if (comparer.Equals(actual, expected)) Fail($"Values are equal.\nExpected: {expected} != {actual}", message); }
        public static void AreNotEqual(Object expected, Object actual, string message) { if (actual == expected) Fail($"Values are equal.\nExpected: {expected} != {actual}", message); }

        public static void IsNull<T>(T value) where T : class => IsNull(value, null);
        public static void IsNull<T>(T value, string message) where T : class
        {
            bool isNull = value is Object o ? o == null : value == null;
            if (!isNull) Fail($"Value was not Null\nValue was {value}", message);
        }
        public static void IsNull(Object value, string message) { if (value != null) Fail($"Value was not Null\nValue was {value}", message); }
        public static void IsNotNull<T>(T value) where T : class => IsNotNull(value, null);
        public static void IsNotNull<T>(T value, string message) where T : class
        {
            bool isNull = value is Object o ? o == null : value == null;
            if (isNull) Fail("Value was Null", message);
        }
        public static void IsNotNull(Object value, string message) { if (value == null) Fail("Value was Null", message); }
    }
}

namespace UnityEngine.Assertions.Must
{
    public static class MustExtensions
    {
        public static void MustBeTrue(this bool value) => Assert.IsTrue(value);
        public static void MustBeTrue(this bool value, string message) => Assert.IsTrue(value, message);
        public static void MustBeFalse(this bool value) => Assert.IsFalse(value);
        public static void MustBeFalse(this bool value, string message) => Assert.IsFalse(value, message);
        public static void MustBeEqual<T>(this T actual, T expected) => Assert.AreEqual(expected, actual);
        public static void MustBeEqual<T>(this T actual, T expected, string message) => Assert.AreEqual(expected, actual, message);
        public static void MustNotBeEqual<T>(this T actual, T expected) => Assert.AreNotEqual(expected, actual);
        public static void MustBeNull<T>(this T expected) where T : class => Assert.IsNull(expected);
        public static void MustNotBeNull<T>(this T expected) where T : class => Assert.IsNotNull(expected);
    }
}
