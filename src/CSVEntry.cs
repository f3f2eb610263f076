using System;
using System.Collections.Generic;
using System.Text;
using EvdaRenStudio.Core.Utils;

namespace DnDMaker
{
	/// <summary>
	/// Represents a line in a translation CSV file
	/// </summary>
	internal class CSVEntry
	{
		public string Name;
		public string EnglishVersion;
		public string Translation;
		public string Restrictions;
		public string Description;

		/// <summary>
		/// A line must split into exactly five fields; anything else is rejected and the entry is
		/// left unset.
		/// </summary>
		public bool ParseFromString(string line)
		{
			var builder = new StringBuilder();
			IList<string> parts = Language.Separate(line, builder);
			
			if (parts.Count != 5)
				return false;

			Name = parts[0];
			// Only the outer quotes are stripped; doubled quotes inside the text stay as they are.
			EnglishVersion = parts[1].Trim('"');
			Translation = parts[2].Trim('"');
			Restrictions = parts[3].Trim('"');
			Description = parts[4].Trim('"');
			return true;
		}

		public override string ToString()
		{
			// Quotes are doubled again only in the English and translation fields, the only two
			// written inside quotes.
			return string.Format("{0},\"{1}\",\"{2}\",{3},{4}", Name, EnglishVersion.Replace("\"", "\"\""), Translation.Replace("\"", "\"\""), Restrictions, Description);
		}
	}
}
