/*
 * Resolves serialized type names against the executing assembly, ignoring the assembly name
 * recorded in the data, and resolves nothing when either name is empty.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Drasario.Serialization {

    public sealed class VersionDeserializationBinder : SerializationBinder {
        public override Type BindToType(string assemblyName, string typeName) {
            if (!String.IsNullOrEmpty(assemblyName) && !String.IsNullOrEmpty(typeName)) {
                // Type.GetType returns null, rather than throwing, when the type is not found
                // there.
                assemblyName = Assembly.GetExecutingAssembly().FullName;
                return Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            }

            return null;
        }
    }

}
