/*
 * UI module for VehicleInteriorViewMenu, built from the parameters' prefab asset. It keeps the
 * parameters object and clears that reference in Delete before the base cleanup runs.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
	public sealed class VehicleInteriorViewMenuModule : IGameModeUIModule<VehicleInteriorViewMenu>
	{
		#region Fields
		private VehicleInteriorViewMenuModuleParameters _parameters   = null;
		#endregion Fields

		public VehicleInteriorViewMenuModule(IGameMode gameMode, VehicleInteriorViewMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.VehicleInteriorViewMenuPrefabAsset, preload)
		{
			_parameters = parameters;
		}

		public override void Delete()
		{
			_parameters = null;
			base.Delete();
		}
	}
}
