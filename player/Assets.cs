// The assets that the build ships under Resources and that hold references to other assets, made in code
// as their asset files would hold them (the JSON resources of the stand-in hold no object references).
using System.IO;
using System.Reflection;
using Drasario.Common;
using Drasario.Physics;
using UnityEngine;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public static class Assets
    {
        public static void Register()
        {
            // the physics material infos: a default template with no filter of its own
            Engine.RegisterResource(Path.Combine(Paths.SingletonScriptableObjectFolderName, "Singleton_" + typeof(PhysicsMaterialExtraInfosSingleton)), () =>
            {
                var singleton = ScriptableObject.CreateInstance<PhysicsMaterialExtraInfosSingleton>();
                typeof(PhysicsMaterialExtraInfosSingleton).GetField("_defaultPhysicsMaterialsExtraTemplate", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(singleton, ScriptableObject.CreateInstance<PhysicsMaterialExtraInfosTemplate>());
                return singleton;
            });
        }
    }
}
