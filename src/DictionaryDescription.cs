/*
 * Holds one settable description string, which stays null until assigned.
 */
namespace XDXF2MT2007
{
	public class DictionaryDescription
	{
		private string _Description;
		public string Description
		{
			get { return _Description; }
			set { _Description = value; }
		}
		public DictionaryDescription()
		{
		}
	}
}
