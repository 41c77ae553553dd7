namespace Drasario.GCU3.Game.PerformanceShop
{
    using Drasario.Game.Actor;
    using UnityEngine;
    /// <summary>
    ///  Abstract class for performance shop sequence
    /// </summary>
    public abstract class IPerformanceShopSequence : ISequence
    {
        /// <summary>
        ///  Performance shop Game mode
        /// </summary>
        private PerformanceShopGameMode _performanceShop = null;

        /// <summary>
        ///  Performance shop Game mode
        /// </summary>
        protected PerformanceShopGameMode Shop => _performanceShop;


        /// <summary>
        ///  OnDestroy
        /// </summary>
        protected override void OnDestroy()
        {
            // The shop reference is dropped before the base teardown runs, so Shop is already null
            // for anything the base OnDestroy triggers.
            _performanceShop = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Method called by the shop
        /// </summary>
        /// <param name="ownerShop"></param>
        public void _InitSequence(PerformanceShopGameMode ownerShop)
        {
            // The shop must be stored before Initialize runs, since overrides read it through the
            // Shop property.
            _performanceShop = ownerShop;
            Initialize();
        }

         /// <summary>
         /// Called when the sequence is initialized if there is a performance shop class
         /// </summary>
        protected virtual void Initialize()
        {
        }
    }
}
