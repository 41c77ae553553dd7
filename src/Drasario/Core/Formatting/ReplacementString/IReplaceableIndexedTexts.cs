/*
 * Text source read by index, bounded by the reported text count.
 */
namespace Drasario.Core.Formatting.ReplacementString
{
	public interface IReplaceableIndexedTexts
	{
		int GetTextCount();
		string GetTextAtIndex(int index);
	}
}
