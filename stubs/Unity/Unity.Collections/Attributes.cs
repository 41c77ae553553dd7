// Stand-in for Unity.Collections (container and job-safety attributes): not the package; markers only.
using System;

namespace Unity.Collections
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DeallocateOnJobCompletionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeFixedLengthAttribute : Attribute { public NativeFixedLengthAttribute(int fixedLength) { FixedLength = fixedLength; } public int FixedLength; }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeMatchesParallelForLengthAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class GenerateTestsForBurstCompatibilityAttribute : Attribute
    {
        public string CompileTarget;
        public Type[] GenericTypeArguments;
        public string RequiredUnityDefine;
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class BurstCompatibleAttribute : Attribute { public Type[] GenericTypeArguments; public string RequiredUnityDefine; }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExcludeFromBurstCompatTestingAttribute : Attribute { public string Reason; public ExcludeFromBurstCompatTestingAttribute(string reason) { Reason = reason; } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotBurstCompatibleAttribute : Attribute { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeSetThreadIndexAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NativeContainerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NativeContainerIsReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NativeContainerIsAtomicWriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NativeContainerSupportsDeallocateOnJobCompletionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NativeContainerSupportsMinMaxWriteRestrictionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NativeContainerSupportsDeferredConvertListToArray : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeSetClassTypeToNullOnScheduleAttribute : Attribute { }
}
