/*
 * Holds a settable word count and file name.
 */
namespace XDXF2MT2007
{
	public class ProgressData
	{
		private int words = 0;
		/// <summary>
		/// Starts as an empty string, not null, so File reads empty until set.
		/// </summary>
		private string file = "";

		public int Words 
		{
			set { this.words = value; }
			get { return this.words; }
		}
			
		public string File 
		{
			set { this.file = value; }
			get { return this.file; }
		}

		public ProgressData()
		{
		}
	}
}
