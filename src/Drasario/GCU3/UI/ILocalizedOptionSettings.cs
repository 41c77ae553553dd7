/*
 * Pairs a localized string with an option value of a generic type.
 */
namespace Drasario.GCU3.UI
{
	using Drasario.Core.Localization;

	public interface ILocalizedOptionSettings<T_OptionType>
	{
		LocalizedString LocalizedString { get; }
		T_OptionType Option { get;}
	}
}
