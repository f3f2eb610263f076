/*
 * Callback signatures for an action being added, changed or removed, and for a section being
 * added.
 */
using DnDMaker.DnD;

namespace DnDMaker
{
	public delegate void ActionAdded(DnDAction _action);
	public delegate void ActionChanged(DnDAction _action);
	public delegate void ActionRemoved(DnDAction _action);

	public delegate void SectionAdded(DnDSection _section);
}
