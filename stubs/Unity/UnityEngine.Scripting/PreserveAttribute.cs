// Stand-in for the Unity engine (UnityEngine.Scripting.PreserveAttribute; the .APIUpdating namespace, which part
// files import): not the engine; markers that keep code from being stripped or tell where an API moved from.
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    public class PreserveAttribute : Attribute { }
}

// UnityEngine.Scripting.APIUpdating: part files import it and name nothing in it; one type holds it.
namespace UnityEngine.Scripting.APIUpdating
{
    public class MovedFromAttribute : Attribute { }
}
