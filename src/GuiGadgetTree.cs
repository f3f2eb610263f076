/*
 * Fills the tree_gadgets tree with one label per installed DnD gadget type and stores a factory
 * for that type in each node's Tag.
 */
using System;
using EvdaRenStudio.Core;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;

namespace DnDMaker
{
    internal class GuiGadgetTree
    {
        private readonly TreeView m_treeView;

        public GuiGadgetTree(Window _window)
        {
            m_treeView = _window.FindGadget<TreeView>("tree_gadgets");
            PopulateTree();
        }

        public void PopulateTree()
        {
            if (m_treeView == null) return;
            var gadgetInfos = DnDManager.GetInstalledGadgets();
            foreach (var info in gadgetInfos)
            {
                var item = m_treeView.AddNode(MakeItem(info));
                // Tag holds a factory rather than an instance, so each use of the node can build a
                // new gadget of that type through Activator.
                item.Tag = new Func<IDnDGadget>(() => (IDnDGadget)Activator.CreateInstance(info.Type));
            }
        }

        private GUIBase MakeItem(DndGadgetInfo _info)
        {
            return new Label { LocalisationCaption = _info.LocalisedName, StyleName = "library_tree_label" };
        }
    }
}
