/*
 * Pairs an original word with its translated word as two independent settable strings, both null
 * until assigned.
 */
namespace XDXF2MT2007
{
	public class DictionaryItem
	{
		private string _OriginalWord;
		private string _TranslatedWord;

		public string OriginalWord
		{
			get { return _OriginalWord; }
			set { _OriginalWord = value; }
		}
		public string TranslatedWord
		{
			get { return _TranslatedWord; }
			set { _TranslatedWord = value; }
		}

		public DictionaryItem()
		{
		}
	}
}
