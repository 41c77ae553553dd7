/*
 * Keeps a scores data object in step with the save-module lifecycle, with each override running
 * the base step first and then acting on _scoresSaveData, which _serializer stores under
 * GCU3SCORES_SAVE_KEY. Init creates an empty object, New fills it from Settings and saves it, Load
 * decodes into it, Unload resets it and Delete drops it.
 */
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.GCU3.Vehicle;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
	public sealed partial class GCU3ScoresSaveModule : ISaveModule<GCU3ScoresSaveModuleSettings>
	{
		public GCU3ScoresSaveData ScoresSaveData => _scoresSaveData;

		public override void Delete()
		{
			_scoresSaveData = null;
			base.Delete();
		}

		public override async Task<bool> TryInit()
		{
			bool success = await base.TryInit();
			_scoresSaveData = new GCU3ScoresSaveData();
			return success;
		}

		public override async Task<bool> TryNew()
		{
			bool successFull = await base.TryNew();
			// Settings fill the data even when the base step failed, but a save is tried only
			// after base success.
			Settings.CreateNew(ref _scoresSaveData);
			if (successFull)
			{
				successFull &= await (this as IRuntimeSaveModule).TrySave();
			}
			
			return successFull;
		}

		public override async Task<bool> TryLoad()
		{
			bool success = await base.TryLoad();
			if (!success)
			{
				IDrasarioLogger.Log<Drasario.Game.GameTags.Save>($"Base failed to load, Strategy is {Strategy}; Settings are {Settings}");
				return false;
			}

			return await _serializer.TryDecode(_scoresSaveData, GCU3SCORES_SAVE_KEY);
		}

		public override void Unload()
		{
			base.Unload();
			// The null check covers a call after Delete has cleared the data.
			_scoresSaveData?.Reset();
		}

		public override async Task<bool> TrySave()
		{
			bool success = await base.TrySave();
			if (!success)
			{
				IDrasarioLogger.Log<Drasario.Game.GameTags.Save>($"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");
				return false;
			}

			return await _serializer.TryEncode(_scoresSaveData, GCU3SCORES_SAVE_KEY);
		}
	}
}
