/*
 * Exposes a string identifier, the string counterpart of IUnique's UniqueId.
 */
namespace Drasario.Core
{
	public interface IUniqueStr
	{
		string UniqueID { get; }
	}
}
