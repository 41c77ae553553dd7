/*
 * Immutable record pairing an index and a key with the text to substitute; the constructor sets
 * the values once.
 */
namespace Drasario.Core.Formatting.ReplacementString
{
	public class IndexedTextToReplace
	{	
		private int _index;
		public int Index => _index;

		private string _key = string.Empty;
		public string Key => _key;
		
		private string _textToReplace = string.Empty;
		public string TextToReplace => _textToReplace;
		
		public IndexedTextToReplace(int index, string key, string textToReplace)
		{
			_index = index;
			_key = key;
			_textToReplace = textToReplace;
		}
	}
}
