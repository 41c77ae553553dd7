/*
 * Two static registries that map an input to a concrete output type and then instantiate that type
 * by reflection. IFactory keys on input types, and its lookup walks the base-class chain, so a
 * subclass without its own entry uses its nearest registered ancestor. IFactoryStruct keys on
 * input values and needs an exact match. Registration must come before Create, otherwise Create
 * throws KeyNotFoundException. Each closed generic type has its own static dictionary, so
 * registrations made for one pair of type arguments are not visible to another.
 */
using System;
using System.Collections.Generic;

namespace Drasario.GCU3.Factory
{
    public abstract class IFactory<t_inputType, t_outputType> where t_inputType : class where t_outputType : class
    {
        /// <summary>
        /// Registering the same input type again overwrites the earlier output type.
        /// </summary>
        private static Dictionary<Type, Type> _factoryAssociations = new Dictionary<Type, Type>();

        /// <summary>
        /// The generic constraints already prove the inheritance at compile time, so the runtime
        /// check is skipped.
        /// </summary>
        public static void RegisterFactoryAssociation<t_specializedInputType, t_specializedOutputType>() where t_specializedInputType : t_inputType where t_specializedOutputType : t_outputType
        {
            RegisterFactoryAssociation_NoInheritanceCheck(typeof(t_specializedInputType), typeof(t_specializedOutputType));
        }

        /// <summary>
        /// Variant for types known only at runtime. It checks both types with IsAssignableFrom and
        /// throws ArgumentException before anything is stored.
        /// </summary>
        public static void RegisterFactoryAssociation(Type specializedInputType, Type specializedOutputType)
        {
            if (!typeof(t_inputType).IsAssignableFrom(specializedInputType))
            {
                throw new ArgumentException("Given specializedInputType must be inheriting " + typeof(t_inputType).Name);
            }

            if (!typeof(t_outputType).IsAssignableFrom(specializedOutputType))
            {
                throw new ArgumentException("Given specializedOutputType must be inheriting " + typeof(t_outputType).Name);
            }

            RegisterFactoryAssociation_NoInheritanceCheck(specializedInputType, specializedOutputType);
        }
        
        private static Type GetInstanceType(Type keyType)
        {
            // Climbs BaseType from keyType, stopping at null or at the first type no longer
            // assignable to t_inputType. Example: with only Base registered, looking up Derived :
            // Base checks Derived, then Base, and returns Base's output type.
            for (; keyType != null && typeof(t_inputType).IsAssignableFrom(keyType); keyType = keyType.BaseType)

            {
                if (_factoryAssociations.ContainsKey(keyType))
                {
                    return _factoryAssociations[keyType];
                }
            }

            return null;
        }

        private static void RegisterFactoryAssociation_NoInheritanceCheck(Type specializedInputType, Type specializedOutputType)

        {
            // Abstract outputs are refused here because Activator.CreateInstance could not
            // instantiate them later.
            if (specializedOutputType.IsAbstract)
            {
                throw new InvalidCastException("The registered association between " + specializedInputType.Name + " and " + specializedOutputType.Name + " is invalid, as the latter is an abstract type.");
            }

            _factoryAssociations[specializedInputType] = specializedOutputType;
        }

        public static Type GetAssociatedType(t_inputType input)
        {
            // A null input gives a null type, so the lookup returns null instead of throwing.
            return GetInstanceType(input?.GetType());
        }

        public static Type GetAssociatedType(Type inputType)
        {
            return GetInstanceType(inputType);
        }

        public static t_outputType Create(t_inputType input, params object[] args)
        {
            // A null input becomes a null type, so the overload below throws
            // ArgumentNullException.
            return Create(input?.GetType(), args);
        }

        public static t_outputType Create(Type inputType, params object[] args)
        {
            if (inputType == null)
            {
                throw new ArgumentNullException(nameof(inputType));
            }

            var outputType = GetInstanceType(inputType);
            if (outputType == null)
            {
                throw new KeyNotFoundException("IFactory<" + typeof(t_inputType).Name + ", " + typeof(t_outputType).Name + "> is being used to create specialized " + typeof(t_outputType).Name + ", but there are none associated to input type " + inputType.Name + ". An eligible " + typeof(t_outputType).Name + " should RegisterFactoryAssociation with appropriate type to register as a valid association.");
            }

            // Activator.CreateInstance matches args to a public constructor of the output type and
            // throws here if none fits.
            return (t_outputType)Activator.CreateInstance(outputType, args);
        }
    }

    /// <summary>
    /// Keyed on input values rather than types. Lookups need an equal key under the default
    /// comparer, and there is no base-type fallback.
    /// </summary>
    public abstract class IFactoryStruct<t_inputType, t_outputType> where t_outputType : class
    {
        private static Dictionary<t_inputType, Type> _factoryAssociations = new Dictionary<t_inputType, Type>();

        /// <summary>
        /// Only the output type is constrained; the input value itself becomes the dictionary key.
        /// </summary>
        public static void RegisterFactoryAssociation<t_specializedOutputType>(t_inputType input) where t_specializedOutputType : t_outputType
        {
            RegisterFactoryAssociation_NoInheritanceCheck(input, typeof(t_specializedOutputType));
        }

        public static void RegisterFactoryAssociation(t_inputType input, Type specializedOutputType)
        {
            if (!typeof(t_outputType).IsAssignableFrom(specializedOutputType))
            {
                throw new ArgumentException("Given specializedOutputType must be inheriting " + typeof(t_outputType).Name);
            }

            RegisterFactoryAssociation_NoInheritanceCheck(input, specializedOutputType);
        }

        private static Type GetInstanceType(t_inputType key)
        {
            if (_factoryAssociations.ContainsKey(key))
            {
                return _factoryAssociations[key];
            }
            
            return null;
        }

        private static void RegisterFactoryAssociation_NoInheritanceCheck(t_inputType input, Type specializedOutputType)

        {
            if (specializedOutputType.IsAbstract)
            {
                throw new InvalidCastException($"The registered association between {input} and {specializedOutputType.Name} is invalid, as the latter is an abstract type.");
            }

            _factoryAssociations[input] = specializedOutputType;
        }

        public static Type GetAssociatedType(t_inputType input)
        {
            return GetInstanceType(input);
        }

        public static t_outputType Create(t_inputType input)
        {
            var outputType = GetInstanceType(input);

            if (outputType == null)
            {
                throw new KeyNotFoundException("IFactoryStruct<" + typeof(t_inputType).Name + ", " + typeof(t_outputType).Name + "> is being used to create specialized " + typeof(t_outputType).Name + ", but there are none associated to input type " + input.GetType().Name + ". An eligible " + typeof(t_outputType).Name + " should RegisterFactoryAssociation with appropriate type to register as a valid association.");
            }
            
            // Uses the parameterless constructor, so every registered output type needs one.
            return (t_outputType)Activator.CreateInstance(outputType);
        }
    }
}
