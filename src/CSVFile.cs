/*
 * Reads a translation CSV into entries, can reorder them to follow a library's action order, and
 * writes them back as text. Load appends to Entries without clearing, so one instance loaded twice
 * holds the lines of both files.
 */
using DnDMaker.DnD;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvdaRenStudio.Core.Utils;

namespace DnDMaker
{
	/// <summary>
	/// Represents a language translation file in CSV format.
	/// </summary>
	internal class CSVFile
	{
		public List<CSVEntry> Entries = new List<CSVEntry>();
		public string Filename;

		public void Load(string filename)
		{
			Filename = filename;

			using (var reader = new StreamReader(filename))
			{
				string inputLine;
				while ((inputLine = reader.ReadLine()) != null)
				{
					// Blank lines are skipped. A line whose parse fails is dropped, and one that
					// throws breaks into the debugger and is skipped.
					if ( string.IsNullOrEmpty(inputLine) )
						continue;
					
					var entry = new CSVEntry();
					try
					{
						if ( entry.ParseFromString(inputLine) )
							Entries.Add(entry);
					}
					catch
					{
						YYDebug.BreakDebugger();
					}
				}
			}
		}
		
		public void SortLikeLibrary(DnDLibrary _lib)
		{
			IList<string> order = new List<string>(256);
			foreach ( DnDSection section in _lib.GetSections() )
			{
				foreach ( DnDAction action in section.GetActions() )
				{
					order.Add(action.Story);
				}
			}
			// Entries are ranked by where their Name first appears among the actions' Story
			// values. A name that is not found gets -1, so it sorts before every matched entry.
			Entries.Sort((x, y) => Compare(x, y, order));
		}

		private int Compare(CSVEntry _x, CSVEntry _y, IList<string> order)
		{
			int ix = order.IndexOf(_x.Name);
			int iy = order.IndexOf(_y.Name);

			if (ix < iy)
				return -1;
			if (ix > iy)
				return 1;
			return 0;
		}
		public override string ToString()
		{
			var sb = new StringBuilder(Entries.Count * 256);
			foreach ( var entry in Entries )
			{
				sb.AppendLine(entry.ToString());
				
			}
			return sb.ToString();
		}
	}
}
