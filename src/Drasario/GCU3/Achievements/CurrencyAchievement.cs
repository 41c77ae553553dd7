using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
	/// Achievement agent that unlocks the achievement when the player owns some currency credits.
	/// </summary>
	internal sealed class CurrencyAchievement : IAchievementAgent
	{
		#region Fields

		/// <summary>
		/// The achievement parameters.
		/// </summary>
		private CurrencyAchievementParameters _currencyAchievementParameters = default;

		/// <summary>
		/// The current player currency credits.
		/// </summary>
		private int _currentCredits = default;

		/// <summary>
		/// Save data regarding the player's wallet.
		/// </summary>
		private GCU3WalletSaveData _walletSaveData = default;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="achievementParameter">The achievement parameters.</param>
		internal CurrencyAchievement(CurrencyAchievementParameters achievementParameter)
			: base(achievementParameter)
		{
			_currencyAchievementParameters = achievementParameter;

			GCU3SaveStrategy saveStrategy = GCU3SaveStrategy.Instance;
			GCU3PlayerSaveModule playerSaveModule = saveStrategy.GetModule<GCU3PlayerSaveModule>();
			_walletSaveData = playerSaveModule.PlayerSaveData.Wallet;
			_walletSaveData.CurrencyModified += OnCurrencyModified;

			// The baseline is taken before the constructor check so later events measure earnings
			// against it.
			_currentCredits = GetCurrentCurrencyCredits();

			// The condition can be satisfied before constructing this class.
			// For example, when the achievement parameters expect a certain credits for a certain currency
			// and the player already has that amount of that currency when this agent is created,
			// the achievement will never be unlocked because the player doesn't earn credits after constructing this class.
			// This method checks if the condition is already satisfied and unlock the achievement.
			HandleEarnAppropriateCurrency(_currentCredits);
		}

		#endregion Constructors

		public override void Dispose()
		{
			_currencyAchievementParameters = null;

			UnregisterCurrencyModifiedEvent();
			_walletSaveData = null;

			base.Dispose();
		}

		private void UnregisterCurrencyModifiedEvent()
		{
			if (_walletSaveData != null)
			{
				_walletSaveData.CurrencyModified -= OnCurrencyModified;
			}
		}

		private int GetCurrentCurrencyCredits()
		{
			IReadOnlyList<GCU3Currency> currencies = _walletSaveData.Currencies;
			UniqueId currencyId = _currencyAchievementParameters.CurrencyId;

			if (!GCU3CurrencyHelper.TryGetCurrencyOfType(currencies, currencyId, out int currencyIndex))
			{
				IDrasarioLogger.LogError<GCU3AchievementLoggerTag>(GetType().Name, $"Failed to retrieve a currency with id {currencyId}");
				return 0;
			}

			GCU3Currency currency = currencies[currencyIndex];
			return currency.Credits;
		}

		private void HandleEarnAppropriateCurrency(int credits)
		{
			if (credits >= _currencyAchievementParameters.RequiredCurrencyCredits)
			{
				UnlockAchievement();
			}
		}

		private void OnCurrencyModified(GCU3Currency currency)
		{
			if(currency.CurrencyTypeId != _currencyAchievementParameters.CurrencyId)
			{
				return;
			}

			// The baseline is updated before the early return, so spending lowers it and only the
			// next positive change is treated as earned. Example: 500 to 300 is ignored, then 300
			// to 400 earns 100.
			int startCredit = _currentCredits;
			int endCredit = currency.Credits;
			int earnedCredits = endCredit - startCredit;
			_currentCredits = endCredit;

			if (earnedCredits <= 0)
			{
				return;
			}

			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.CurrencyAchievementTag>(GetType().Name, $"Earn {earnedCredits} credits for currency \"{_currencyAchievementParameters.CurrencyId}\", now the player has {endCredit}. " +
				$"The required credits to unlock the achievement are {_currencyAchievementParameters.RequiredCurrencyCredits}");
			// The threshold is compared with the total balance, not the amount earned: with 100000
			// required, going from 99950 to 100050 unlocks.
			HandleEarnAppropriateCurrency(currency.Credits);
		}

		protected override void OnAchievementUnlocked()
		{
			base.OnAchievementUnlocked();

			UnregisterCurrencyModifiedEvent();
		}
	}
}
