/*
 * Keeps a per-manager list of actor factories that subclasses fill through AddFactory from their
 * CreateFactories implementation, which runs once from Awake via Initialize. Lookups are by type:
 * TryGetActorFactory returns the first registered factory castable to T, and TryGetActorFactories
 * copies every castable one into a caller list. On destroy each factory's Delete is called in
 * registration order before the list is dropped.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game;

namespace Drasario.Game.Actor
{
    public abstract class IActorFactoriesManager : IGenericManager<IActorFactoriesManager>
    {
        /// <summary>
        /// Stays null until the first AddFactory call, so the lookups and OnDestroy all treat null
        /// as having no factories.
        /// </summary>
        private List<IActorFactory> _factories = null;

        public abstract void CreateFactories();

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_factories != null)
            {
                int factoriesCount = _factories.Count;
                for (int factoriesIndex = 0; factoriesIndex < factoriesCount; factoriesIndex++)
                {
                    _factories[factoriesIndex].Delete();
                }

                _factories.Clear();
                _factories = null;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            Initialize();
        }

        public void Initialize()
        {
            CreateFactories();
        }

        public bool TryGetActorFactory<T>(out T factory) where T : IActorFactory
        {
            if (_factories == null)
            {
                factory = null;
                
                return false;
            }
            
            int factoriesCount = _factories.Count;
            
            for (int factoriesIndex = 0; factoriesIndex < factoriesCount; factoriesIndex++)
            {
                // The as cast also matches subclasses, so asking for a base factory type returns
                // whichever matching factory was added first.
                factory = _factories[factoriesIndex] as T;
                
                if (factory != null)
                {
                    return true;
                }
            }

            factory = default;
            
            return false;
        }
        
        public bool TryGetActorFactories<T>(List<T> factories) where T : IActorFactory
        {
            // The caller's list is emptied first, so it holds only this call's results even when
            // false is returned.
            factories.Clear();
            
            if (_factories == null)
            {
                return false;
            }

            int factoriesCount = _factories.Count;
            
            for (int factoriesIndex = 0; factoriesIndex < factoriesCount; factoriesIndex++)
            {
                T factory = _factories[factoriesIndex] as T;
                
                if (factory != null)
                {
                    factories.Add(factory);
                }
            }

            return factories.Count != 0;
        }

        protected void AddFactory(IActorFactory factory)
        {
            if (factory == null)
            {
                return;
            }
            
            // Created lazily; Contains then keeps one instance from being registered twice, though
            // two distinct instances of the same type are both kept.
            _factories ??= new List<IActorFactory>();

            if (!_factories.Contains(factory))
            {
                _factories.Add(factory);
            }
        }
    }
}
