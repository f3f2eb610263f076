/*
 * Contract for anything that holds child sections: add one, list them all.
 */
using System.Collections.Generic;

namespace DnDMaker.DnD
{
	internal interface ISectionOwner
	{
		void AddSection(DnDSection _section);
		IList<DnDSection> GetSections();
	}
}
