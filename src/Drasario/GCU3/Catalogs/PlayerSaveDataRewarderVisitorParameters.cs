using Drasario.Core.FileSystem;
using Drasario.GCU3;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Catalogs;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Parameters for the <see cref="PlayerSaveDataRewarderVisitor"/>
    /// </summary>
    public sealed class PlayerSaveDataRewarderVisitorParameters
    {
        /// <summary>
        /// <see cref="GCU3PlayerSaveData"/> to be modified by the rewards.
        /// </summary>
        public GCU3PlayerSaveData PlayerSaveData => _playerSaveData;

        /// <summary>
        /// <see cref="CurrencyTypeDataMapper"/>
        /// </summary>
        public CurrencyTypeDataMapper CurrencyTypeDataMapper => _currencyTypeDataMapper;

        /// <summary>
        /// <see cref="VehicleCatalog"/>
        /// </summary>
        public VehicleCatalog VehicleCatalog => _vehicleCatalog;

        /// <summary>
        /// <see cref="VehiclePartTypeCatalog"/>
        /// </summary>
        public VehiclePartTypeCatalog VehiclePartTypeCatalog => _vehiclePartTypeCatalog;

        private GCU3PlayerSaveData _playerSaveData;

        private CurrencyTypeDataMapper _currencyTypeDataMapper;

        private VehicleCatalog _vehicleCatalog;

        private VehiclePartTypeCatalog _vehiclePartTypeCatalog;

        /// <summary>
        /// <inheritdoc cref="PlayerSaveDataRewarderVisitorParameters"/>
        /// </summary>
        /// <param name="playerSaveData"> <inheritdoc cref="PlayerSaveData"/> </param>
        /// <param name="currencyTypeDataMapper"> <inheritdoc cref="CurrencyTypeDataMapper"/> </param>
        public PlayerSaveDataRewarderVisitorParameters(GCU3PlayerSaveData playerSaveData, CurrencyTypeDataMapper currencyTypeDataMapper)
        {
            _playerSaveData = playerSaveData;
            _currencyTypeDataMapper = currencyTypeDataMapper;
            // The catalogs are looked up once, at construction, from the DatabaseManager
            // singleton; a later catalog swap is not picked up by this instance.
            _vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            _vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
        }
    }
}
