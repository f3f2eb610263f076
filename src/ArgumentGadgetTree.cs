using System;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.DnD;

namespace DnDMaker
{
	/// <summary>
	/// Lists the installed argument gadgets in a tree.
	/// Each node is tagged with a factory that creates its gadget.
	/// </summary>
	internal class ArgumentGadgetTree
	{
		private readonly TreeView m_treeView;

		#region Construction

		/// <summary>
		/// The tree is filled once, when the panel is built.
		/// </summary>
		public ArgumentGadgetTree(Window _window)
		{
			m_treeView = _window.FindGadget<TreeView>("tree_arguments", true);

			PopulateTree();
		}

		#endregion

		#region Public Methods

		public void PopulateTree()
		{
			if (m_treeView == null)
				return;

			var arguments = DnDManager.GetInstalledArguments();
			foreach (var argument in arguments)
			{
				var gadget = MakeItem(argument);
				var item = m_treeView.AddNode(gadget, null, -1);
				// The factory captures the argument's type, so each drop creates a fresh gadget
				// instance; the type must implement IDnDArgumentGadget or the cast throws when the
				// factory runs.
				item.Tag = (Func<IDnDArgumentGadget>) (() => (IDnDArgumentGadget) Activator.CreateInstance(argument.Type));
			}
		}

		private GUIBase MakeItem(DndGadgetInfo _info)
		{
			var label = new Label();
			label.LocalisationCaption = _info.LocalisedName;
			label.StyleName = "library_tree_label";
			return label;
		}

		#endregion
	}
}
