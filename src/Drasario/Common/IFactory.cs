using System;
using System.Collections.Generic;

namespace Drasario.Common
{
	/// <summary>
	/// IFactory is a utility for automated instance creation based on a given input type.
	/// Factory creates instances of registered and inheriting <typeparamref name="t_outputType"/> from a given specialized <typeparamref name="t_inputType"/>.
	/// 
	/// ### Sample :
	/// 
	/// ``````
	/// // Abstract class inheriting IFactory, can be used by concrete class factories.
	/// public class SkinningRuleFactory : IFactory<SkinningRuleDescription, ISkinningRule>
	/// {
	/// }
	/// 
	/// // Creation is then done with the static Create method.
	/// var instance = SkinningRuleFactory.Create(new ExponentialSkinningRuleDescription());
	/// ``````
	/// 
	/// SkinningRuleFactory is an abstract class, but can still been instantiated the same way any other concrete type as factories are static :
	/// You can call . syntax operator on the class if needed to reduce output type cast.
	/// 
	/// ### NOTES :
	/// Two ways to create instances, the Create() method is a default params generic method to create an instance without manually typing the constructor arguments.
	/// RegisterFactoryAssociation allows you to make a custom association between two given concrete or abstract types, factory output type "t_outputType"
	/// is only checked at creation, but the constructor is asking a concrete tested type for which a parameterless constructor is expected to be usable as default fallback,
	/// no fallback instances are created, in case of error KeyNotFoundException is thrown.
	/// </summary>
	public abstract class IFactory<t_inputType, t_outputType>
        where t_inputType : class
        where t_outputType : class
    {
        #region Public Static Functions

        /// <summary>
        /// Registers a factory association, given specialized input and specialized output types
        /// to register an association between the provided input type and the output type.
        /// 
        /// Note that specializedOutputType must inherit t_outputType, and specializedInputType must inherit t_inputType.
        /// </summary>
        /// <typeparam name="t_specializedInputType"></typeparam>
        /// <typeparam name="t_specializedOutputType"></typeparam>
        public static void RegisterFactoryAssociation<t_specializedInputType, t_specializedOutputType>()
            where t_specializedInputType : t_inputType
            where t_specializedOutputType : t_outputType
        {
            // Checks are not necessary : requirement directly defined in generic arguments.
            RegisterFactoryAssociation_NoInheritanceCheck(typeof(t_specializedInputType), typeof(t_specializedOutputType));
        }

        /// <summary>
        /// Registers a factory association, given specialized input and specialized output types
        /// to register an association between the provided input type and the output type.
        /// 
        /// Note that specializedOutputType must inherit t_outputType, and specializedInputType must inherit t_inputType.
        /// Otherwise an exception is thrown.
        /// </summary>
        /// <param name="specializedInputType"></param>
        /// <param name="specializedOutputType"></param>
        public static void RegisterFactoryAssociation(System.Type specializedInputType, System.Type specializedOutputType)
        {
            // IsAssignableFrom returns false for null, so a null type also throws
            // ArgumentException here.
            if (!typeof(t_inputType).IsAssignableFrom(specializedInputType))
                throw new ArgumentException("Given specializedInputType must be inheriting " + typeof(t_inputType).Name);
            if (!typeof(t_outputType).IsAssignableFrom(specializedOutputType))
                throw new ArgumentException("Given specializedOutputType must be inheriting " + typeof(t_outputType).Name);

            RegisterFactoryAssociation_NoInheritanceCheck(specializedInputType, specializedOutputType);
        }

        /// <summary>
        /// Gets the input type the provided input type would be associated to wether it exists or not.
        /// If factory input type inherits input type then the provided input type is expected to be registered to create associated output when calling Create method.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static Type GetAssociatedType(t_inputType input)
        {
            // A null input yields null instead of throwing.
            return GetInstanceType(input?.GetType());
        }

        /// <summary>
        /// Gets the input type the provided input type would be associated to wether it exists or not.
        /// If factory input type inherits input type then the provided input type is expected to be registered to create associated output when calling Create method.
        /// </summary>
        /// <param name="inputType"></param>
        /// <returns></returns>
        public static Type GetAssociatedType(Type inputType)
        {
            return GetInstanceType(inputType);
        }

        /// <summary>
        /// Creates an instance of <typeparamref name="t_outputType"/> from the provided <typeparamref name="t_inputType"/>.
        /// 
        /// Note that there must be an association between the provided input type and the output type,
        /// otherwise an exception is thrown. Please see RegisterFactoryAssociation(System.Type, System.Type) to register such an association.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static t_outputType Create(t_inputType input, params object[] args)
        {
            // A null input gives a null type, which Create(Type) rejects with
            // ArgumentNullException.
            return Create(input?.GetType(), args);
        }

        /// <summary>
        /// Creates an instance of <typeparamref name="t_outputType"/> from the provided input type which inherits <typeparamref name="t_inputType"/>.
        /// 
        /// Note that there must be an association between the provided input type and the output type,
        /// otherwise an exception is thrown. Please see RegisterFactoryAssociation(System.Type, System.Type) to register such an association.
        /// </summary>
        /// <param name="inputType"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        /// 
        public static t_outputType Create(System.Type inputType, params object[] args)
        {
            if (inputType == null)
                throw new ArgumentNullException(nameof(inputType));

            // Resolves through base classes, so an input type without its own entry uses the
            // nearest registered ancestor.
            var outputType = GetInstanceType(inputType);
            if (outputType == null)
            {
                throw new KeyNotFoundException(
                    $"IFactory<{typeof(t_inputType).Name}, {typeof(t_outputType).Name}> is being used to create specialized {typeof(t_outputType).Name}," +
                    $" but there are none associated to input type {inputType.Name}. An eligible {typeof(t_outputType).Name} should RegisterFactoryAssociation with" +
                    $" appropriate type to register as a valid association.");
            }

            // Activator picks the public constructor that matches args and throws
            // MissingMethodException when none fits. The cast cannot fail, because the output
            // type's inheritance was checked at registration or enforced by the generic
            // constraints.
            return (t_outputType)Activator.CreateInstance(outputType, args);
        }

        #endregion // Public Static Functions

        #region Private Static Functions

        /// <summary>
        /// Finds the most appropriate (most specialized) type to create specialization of <typeparamref name="t_outputType"/> for a given input.
        /// </summary>
        /// <param name="keyType"></param>
        /// <returns></returns>
        private static Type GetInstanceType(Type keyType)
        {
            if (keyType == null)
            {
                return null;
            }

            // Walks from the given type up its base classes and stops once a type no longer
            // derives from t_inputType. Example: with an entry for B and C deriving from B, C
            // resolves to B's output type, but an entry for C itself would win.
            while (keyType != null && typeof(t_inputType).IsAssignableFrom(keyType))
            {
                if (_factoryAssociations.ContainsKey(keyType))
                {
                    return _factoryAssociations[keyType];
                }

                keyType = keyType.BaseType;
            }

            return null;
        }

        private static void RegisterFactoryAssociation_NoInheritanceCheck(Type specializedInputType, Type specializedOutputType)
        {
            // Abstract output types are rejected at registration because Activator cannot
            // instantiate them.
            if (specializedOutputType.IsAbstract)
            {
                throw new InvalidCastException($"The registered association between {specializedInputType.Name} and {specializedOutputType.Name}" +
                    $" is invalid, as the latter is an abstract type.");
            }

            // Registering an input type again overwrites the previous association without error.
            _factoryAssociations[specializedInputType] = specializedOutputType;
        }

        #endregion // Private Static Functions

        #region Private Static Fields

        /// <summary>
        /// A generic class has its static fields per closed type, so each input/output pair has its
        /// own registry, shared by every subclass that uses that pair.
        /// </summary>
        private static Dictionary<Type, Type> _factoryAssociations = new Dictionary<Type, Type>();

        #endregion // Private Static Fields
    }
}
