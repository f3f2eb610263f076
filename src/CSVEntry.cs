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
			EnglishVersion = Unquote(parts[1]);
			Translation = Unquote(parts[2]);
			Restrictions = Unquote(parts[3]);
			Description = Unquote(parts[4]);
			return true;
		}

		/// <summary>
		/// A quoted field loses its one pair of outer quotes, and each doubled quote inside it
		/// becomes one again, as ToString wrote it.
		/// </summary>
		private static string Unquote(string _field)
		{
			if (_field.Length < 2 || _field[0] != '"' || _field[_field.Length - 1] != '"')
				return _field;
			return _field.Substring(1, _field.Length - 2).Replace("\"\"", "\"");
		}

		public override string ToString()
		{
			// Quotes are doubled again only in the English and translation fields, the only two
			// written inside quotes.
			return string.Format("{0},\"{1}\",\"{2}\",{3},{4}", Name, EnglishVersion.Replace("\"", "\"\""), Translation.Replace("\"", "\"\""), Restrictions, Description);
		}
	}
}
