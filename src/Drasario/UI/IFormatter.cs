/*
 * Formats raw text, with overloads for a whole string or for a single char.
 */
namespace Drasario.UI
{
	public interface IFormatter
	{
		string Format(string rawText);
		string Format(char rawText);
	}
}
