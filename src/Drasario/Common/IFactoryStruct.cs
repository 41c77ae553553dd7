using System;
using System.Collections.Generic;

using UnityEngine.Assertions;

namespace Drasario.Common
{
	/// <summary>
	/// IFactoryStruct is a utility for automated instance creation based on a given descriptive struct.
	/// 
	/// Factory creates instances of registered and inheriting <typeparamref name="t_outputType"/> from a given specialized <typeparamref name="t_inputType"/>.
	/// 
	/// ### Sample :
	/// 
	/// ``````
	/// // Abstract classes inherits IFactoryStruct, can be used by any concrete factory to be built upon, a factory for XDescription, which would define creation
	/// // of IX related instances from X Description.
	/// 
	/// public abstract class DescriptionBaseFactory : IFactoryStruct<DescriptionType, DescriptionBase>
	/// {
	/// }
	/// 
	/// // Creation is then done with the static Create method :
	/// var instance = DescriptionBaseFactory.Create(new ExponentialDescription());
	/// 
	/// ``````
	/// 
	/// </summary>
	public abstract class IFactoryStruct<t_inputType, t_outputType>
		where t_outputType : class
	{
		#region Public Static Functions

		/// <summary>
		/// Only the abstract check runs, since the generic constraint already ensures the output
		/// type inherits t_outputType.
		/// </summary>
		public static void	RegisterFactoryAssociation<t_specializedOutputType>(t_inputType input)
			where t_specializedOutputType : t_outputType
		{
			// No checks needed : preconditions already directly enforced in generics.
			RegisterFactoryAssociation_NoInheritanceCheck(input, typeof(t_specializedOutputType));
		}

        public static void	RegisterFactoryAssociation(t_inputType input, Type specializedOutputType)
		{
			// A null type fails IsAssignableFrom and throws ArgumentException.
			if (!typeof(t_outputType).IsAssignableFrom(specializedOutputType))
				throw new ArgumentException("Given specializedOutputType must be inheriting " + typeof(t_outputType).Name);

			RegisterFactoryAssociation_NoInheritanceCheck(input, specializedOutputType);
		}

        public static Type	GetAssociatedType(t_inputType input)
		{
			return GetInstanceType(input);
		}

        /// <summary>
        /// Activator.CreateInstance(Type) requires a public parameterless constructor on the
        /// registered type.
        /// </summary>
        public static t_outputType	Create(t_inputType input)	{
            Type output_type = GetInstanceType(input);
            if (output_type == null)	{
                throw new KeyNotFoundException("IFactoryStruct<" + typeof(t_inputType).Name + ", " + typeof(t_outputType).Name + "> is being used to create specialized " + typeof(t_outputType).Name + ", but there are none associated to input type " + input.GetType().Name + ". An eligible " + typeof(t_outputType).Name + " should RegisterFactoryAssociation with appropriate type to register as a valid association.");
            }

			return (t_outputType)Activator.CreateInstance(output_type);
        }
		#endregion	//	Public Static Functions

		#region	Private Static Functions
        /// <summary>
        /// Keys are input values, not types. Lookup uses the default equality of t_inputType, so
        /// inputs with equal values share one association.
        /// </summary>
        private static Type	GetInstanceType(t_inputType key)	{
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
				throw new InvalidCastException(string.Format("The registered association between {0} and {1}" + 
					" is invalid, as the latter is an abstract type.", input, specializedOutputType.Name));
			}

			// Registering an equal input again overwrites the previous association.
			_factoryAssociations[input] = specializedOutputType;
		}

		/// <summary>
		/// There is one registry per closed generic type, shared by all subclasses using the same
		/// type arguments.
		/// </summary>
		private static Dictionary<t_inputType, Type>	_factoryAssociations = new Dictionary<t_inputType, Type>();
		#endregion	//	Private Static Functions
    }
}
