using System.IO;
using EvdaRenStudio.Core.Utils;

namespace DnDMaker
{
	/// <summary>
	/// Expands the macros in a translation sheet.
	/// </summary>
	internal static class DnDLanguage
	{
		/// <summary>
		/// Reads the source sheet, expands the ${name} macros in each entry's English and
		/// translation text, and writes every entry to the destination in the same format.
		/// </summary>
		public static void ExpandLanguageFile(string _source, string _destination)
		{
			var file = new CSVFile();
			file.Load(_source);
			foreach (var entry in file.Entries)
			{
				entry.EnglishVersion = MacroExpansion.Expand(entry.EnglishVersion);
				entry.Translation = MacroExpansion.Expand(entry.Translation);
			}
			File.WriteAllText(_destination, file.ToString());
		}
	}
}
