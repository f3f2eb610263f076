/*
 * Callback signatures for a gadget being selected, changed or added, or for deselection.
 */
using EvdaRenStudio.DnD;

namespace DnDMaker
{
	public delegate void GadgetSelected(IDnDGadgetBase _gadget);
	public delegate void GadgetChanged(IDnDGadgetBase _gadget);
	public delegate void GadgetAdded(IDnDGadgetBase _gadget);
	public delegate void GadgetDeselected();
}
