/*
 * Game mode data that carries the radio data exposed through IRadioDataProvider; Delete drops that
 * reference, and subclasses can extend Delete.
 */
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.GCU3.GameModes.Common
{
	public class GCU3GameModeData : IGameModeData, IDeletable, Game.Radio.IRadioDataProvider
	{
		private Game.Radio.GameModeRadioData _radioData;

		public Game.Radio.GameModeRadioData RadioData
		{
			get => _radioData;
			set => _radioData = value;
		}

		public virtual void Delete()
		{
			_radioData = null;
		}

		public virtual IGameModeData Clone()
		{
			throw new System.NotImplementedException();
		}
	}
}
