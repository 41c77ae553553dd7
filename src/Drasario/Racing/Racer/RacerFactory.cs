/*
 * Keeps static registries of racer constructors and post-creation mutations, keyed by racer-data
 * type. Create walks from the data's runtime type up through base classes while they still
 * implement IRacerData, and uses the first registered constructor. Without one, it falls back to a
 * plain Racer with no device. Mutations are then applied for every type in that same chain, most
 * derived type first, each list in registration order. Registrations last for the process.
 */
using System;
using System.Collections.Generic;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;

namespace Drasario.Racing.Racer
{
	public static class RacerFactory
	{
		public static void AddFactoryMethod(Type dataType, RacerInstantiationDelegate instanciationDelegate)
		{
			// Assigning through the indexer replaces any earlier method for the same type.
			_factoryMethods[dataType] = instanciationDelegate;
		}

		public static void AddFactoryMutationMethod(Type dataType, RacerMutationDelegate mutationDelegate)
		{
			List<RacerMutationDelegate> delegates;
			if (!_factoryMutations.TryGetValue(dataType, out delegates))
			{
				delegates = new List<RacerMutationDelegate>();
				_factoryMutations[dataType] = delegates;
			}

			// Nothing prevents duplicates; a delegate added twice runs twice per racer.
			delegates.Add(mutationDelegate);
		}

		public static bool RemoveFactoryMutationMethod(Type dataType, RacerMutationDelegate mutationDelegate)
		{
			bool success = false;
			List<RacerMutationDelegate> delegates;
			if (_factoryMutations.TryGetValue(dataType, out delegates))
			{
				// List.Remove drops only the first matching entry; an emptied list is removed, so
				// the dictionary only holds types that still have mutations.
				success = delegates.Remove(mutationDelegate);
				if (success && delegates.Count == 0)
				{
					_factoryMutations.Remove(dataType);
				}
			}

			return success;
		}

		public static IRacer Create(RaceMode raceMode, IVehicleActor actor, IRacerData racerData
		                          , RacerViewType   viewType   = RacerViewType.UnRendered
		                          , int             splitViewIndex = 0)
		{
			// racerData must be non-null here because its RacerCreationData is read for the id.
			var newRacer = GetBestInstanciationMethod(racerData)
				(racerData.RacerCreationData.RacerId, raceMode, actor, racerData, viewType, splitViewIndex);
				
			if(newRacer != null)
			{
				ApplyMutations(newRacer);
			}
			return newRacer;
		}
		
		private static RacerInstantiationDelegate GetBestInstanciationMethod(IRacerData racerData)
		{
			if(racerData != null)
			{
				Type t = racerData.GetType();
				// Example: for data type B deriving from A, where A implements IRacerData, lookup
				// tries B, then A, then stops at object. Interfaces themselves are never keys that
				// get checked.
				while(t != null && typeof(IRacerData).IsAssignableFrom(t))
				{
					if(_factoryMethods.ContainsKey(t))
					{
						return _factoryMethods[t];
					}
				       
					t = t.BaseType;
				}
			}
			
			return DefaultRacerInstanciation;
		}

		
		private static IRacer DefaultRacerInstanciation(int           racerId, RaceMode raceMode
		                                              , IVehicleActor actor
		                                              , IRacerData    racerData                = null
		                                              , RacerViewType viewType       = RacerViewType.UnRendered
		                                              , int           splitViewIndex = 0)
		{
			// Uses the no-device id, so this racer gets no game controller; an IVehicleActor that
			// is not a VehicleActor is passed on as null.
			return new Racer(racerId, actor as VehicleActor, raceMode, viewType, splitViewIndex, int.MaxValue, null, null, null, racerData);
		}

		
		
		private static void ApplyMutations(IRacer newRacer)
		{
			if(newRacer != null && newRacer.Data != null)
			{
				Type t = newRacer.Data.GetType();
				// Same chain walk as the lookup, so mutations registered for B run before those
				// for A.
				while(t != null && typeof(IRacerData).IsAssignableFrom(t))
				{
					List<RacerMutationDelegate> mutations;
					if(_factoryMutations.TryGetValue(t, out mutations))
					{
						foreach(var mutation in mutations)
						{
							mutation(newRacer);
						}
					}

					t = t.BaseType;
				}

				
			}
		}

		private static Dictionary<Type, RacerInstantiationDelegate> _factoryMethods = new Dictionary<Type, RacerInstantiationDelegate>();

		private static Dictionary<Type, List<RacerMutationDelegate>> _factoryMutations
			= new Dictionary<Type, List<RacerMutationDelegate>>();
	}
}
