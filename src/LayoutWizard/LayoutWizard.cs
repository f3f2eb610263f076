namespace DnDMaker.LayoutWizard
{
	class LayoutWizard
	{
		public LayoutWizard(DnDMakerModule _module) { }
		public bool IsOpen => false;
		public void Focus() { }
		public void Close() { }
		public void Open(System.Action<EvdaRenStudio.DnD.IDnDGadgetBase> _a, DnDMaker.DnD.DnDAction _b) { }
		public void RegenerateLayouts(System.Collections.Generic.IEnumerable<DnDMaker.DnD.DnDAction> _a, System.Action<DnDMaker.DnD.DnDAction, EvdaRenStudio.DnD.IDnDGadgetBase> _b) { }
	}
}
