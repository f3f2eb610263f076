/*
 * Shows the gadget layout of the current DnD action as a tree in the tree_groups view and keeps a
 * map from each node to its gadget. Tree drops become moves between DnDStackPanel containers, and
 * user selection is raised through OnGadgetSelected. Select highlights a node from code without
 * raising that event again. AddArgumentGadget adds a gadget and, recursively, the children of
 * stack panels and grids, while SetAction clears the tree and the map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.DnD.Gadgets;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Layout;
using EvdaRenStudio.GUI.Styles;

namespace DnDMaker
{
    internal class LayoutGroupsTree
    {
        private readonly DnDMakerModule m_module;
        public DnD.DnDAction CurrentAction;
        private TreeViewNode m_defaultGroup;
        private readonly TreeView m_treeView;
        private bool m_ignoreSelectEvent;
        public WeakEventStruct<GadgetSelected> OnGadgetSelected = new WeakEventStruct<GadgetSelected>();
        /// <summary>
        /// Maps node to gadget for selection events; RemoveGadget and Select search it in the other
        /// direction with a linear scan.
        /// </summary>
        private IDictionary<TreeViewNode, IDnDGadgetBase> m_gadgetNodeMap = new Dictionary<TreeViewNode, IDnDGadgetBase>();

        public LayoutGroupsTree(DnDMakerModule _module, Window _window)
        {
            m_module = _module;
            m_treeView = _window.FindGadget<TreeView>("tree_groups");
            m_treeView.OnNodeSelected.DoEveryTime(NodeSelected);
            m_treeView.OnNodeDropped.DoEveryTime(NodeDropped);
        }

        /// <summary>
        /// Keeps the gadget hierarchy in step with a node drop: the moved node's Tag is read as a
        /// GUIBase and each parent's Tag as a DnDStackPanel.
        /// </summary>
        private void NodeDropped(TreeViewNode _gadgetdropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
        {
            var gadgetDropped = _gadgetdropped.Tag as GUIBase;
            if (gadgetDropped == null) return;

            var oldStackPanel = _oldParent.Tag as DnDStackPanel;
            var newStackPanel = _newParent.Tag as DnDStackPanel;

            // Within the same panel the gadget is detached and reinserted at the new index, which
            // reorders it; coming from a different panel it is detached and falls through to the
            // attach step.
            if (oldStackPanel != null)
            {
                if (oldStackPanel != newStackPanel)
                {
                    gadgetDropped.RemoveFromParent();
                }
                else
                {
                    gadgetDropped.RemoveFromParent();
                    newStackPanel.AddChildGadget(gadgetDropped, _newIndex);
                    return;
                }
            }

            if (newStackPanel != null)
            {
                // Left and Top are reset to zero pixels so the gadget carries no offset into its
                // new panel.
                gadgetDropped.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.PIXEL);
                gadgetDropped.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.PIXEL);
                newStackPanel.AddChildGadget(gadgetDropped, _newIndex);
                return;
            }

            // A target that is not a stack panel is refused: the node goes back under its old
            // parent and, if it came from a panel, the gadget is added to the end of that panel,
            // because no index is passed.
            m_module.ShowPopUp("GMLVisualMaker_CantParentGadget");
            _newParent.RemoveNode(_gadgetdropped);
            _oldParent.AddNode(_gadgetdropped);
            if (oldStackPanel != null)
                oldStackPanel.AddChildGadget(gadgetDropped);
        }

        private void NodeSelected(TreeViewNode _gadgetselected)
        {
            // Set by Select so that selection made from code does not echo back to listeners.
            if (m_ignoreSelectEvent) return;
            IDnDGadgetBase value;
            // Uses the tree's SelectedNode rather than the argument; a node that is not in the map
            // raises nothing.
            if (OnGadgetSelected.HasListeners && m_treeView.SelectedNode != null && m_gadgetNodeMap.TryGetValue(m_treeView.SelectedNode, out value))
                OnGadgetSelected.Throw(value);
        }

        public void SetAction(DnDMaker.DnD.DnDAction _action)
        {
            ApplyAction(_action);
        }

        public void RemoveGadget(IDnDGadgetBase _gadget)
        {
            // For a missing gadget FirstOrDefault gives a default pair whose Key is null, and the
            // next check returns on it. Only the tree node and its map entry are removed.
            var match = m_gadgetNodeMap.FirstOrDefault(_kvp => _kvp.Value == _gadget);
            var matchNode = match.Key;
            if (matchNode == null) return;
            m_treeView.RemoveNode(matchNode);
            m_gadgetNodeMap.Remove(matchNode);
        }

        private void ApplyAction(DnDMaker.DnD.DnDAction _action)
        {
            CurrentAction = _action;
            // Clears the nodes, replaces the map and empties the selection; no gadgets are added
            // here.
            m_treeView.RemoveAllNodes();
            m_gadgetNodeMap = new Dictionary<TreeViewNode, IDnDGadgetBase>();
            m_treeView.SelectedNodes.Clear();
        }

        public void Select(IDnDGadgetBase _gadget)
        {
            if (m_treeView == null) return;
            var match = m_gadgetNodeMap.FirstOrDefault(_kvp => _kvp.Value == _gadget);
            var matchNode = match.Key;
            if (matchNode == null) return;
            // The flag is cleared right after SelectNode, so any OnNodeSelected raised during that
            // call is ignored.
            m_ignoreSelectEvent = true;
            m_treeView.SelectNode(matchNode);
            m_ignoreSelectEvent = false;
        }

        public void Deselect()
        {
            m_treeView.SelectedNodes.Clear();
        }

        public void AddArgumentGadget(IDnDGadgetBase _gadget, TreeViewNode _parent = null)
        {
            if (m_treeView == null) return;
            IDnDArgumentGadget argumentGadget = _gadget as IDnDArgumentGadget;
            string sNodeName;
            Label nameLabel;
            
            // Argument gadgets are labelled "name: tag"; for example, a localised name "Variable"
            // with TagName "x" gives "Variable: x". Other gadgets show only the localised name.
            if (argumentGadget != null)
            {
                sNodeName = string.Format(
                    "{0}: {1}", Language.GetString(argumentGadget.LocalisedGadgetName),
                    argumentGadget.TagName);
                nameLabel = MakeItem(sNodeName);
                GadgetPropertyChanged propertyChanged = null;
                // Declared before it is assigned so the lambda can refer to itself when
                // unsubscribing.
                propertyChanged = (_sender, _property, _value) =>
                {
                    if (_property != "TagName") return;
                    // While the label exists it is updated; after it is destroyed, the next
                    // TagName change removes this handler so the gadget stops calling it.
                    if (nameLabel != null && !nameLabel.Destroyed)
                    {
                        nameLabel.Caption = string.Format(
                            "{0}: {1}", Language.GetString(argumentGadget.LocalisedGadgetName),
                            argumentGadget.TagName);
                        return;
                    }
                    argumentGadget.OnPropertyChanged.Remove(propertyChanged);
                };
                argumentGadget.OnPropertyChanged.DoEveryTime(propertyChanged);
            }
            else
            {
                sNodeName = Language.GetString(_gadget.LocalisedGadgetName);
                nameLabel = MakeItem(sNodeName);
            }
            
            var parentNode = _parent;
            
            //parent to new selection
            if (parentNode == null && m_treeView.SelectedNode != null && !m_treeView.SelectedNode.Destroyed)
            {
                parentNode = m_treeView.SelectedNode;

                while (parentNode != null && !(parentNode.Tag is DnDStackPanel))
                    parentNode = parentNode.ParentNode;

                if (parentNode != null)
                {
                    var parentStackPanel = parentNode.Tag as DnDStackPanel;
                    var child = _gadget as GUIBase;
                    if (child.parent != null)
                        child.RemoveFromParent();
                    parentStackPanel.AddChildGadget(child);
                }
            }

            // Falls back to m_defaultGroup when nothing is selected or no stack panel ancestor is
            // found.
            var node = m_treeView.AddNode(nameLabel, parentNode ?? m_defaultGroup);
            node.StyleName = "library_tree_node";
            node.Tag = _gadget;
            // Registering the node makes it reachable from NodeSelected, Select and RemoveGadget.
            m_gadgetNodeMap.Add(node, _gadget);

            // Children are added with this node as an explicit parent, so the selection-based
            // reparenting above is skipped for them and their gadget hierarchy stays as it is.
            var stackPanel = _gadget as DnDStackPanel;
            if (stackPanel != null)
            {
                var childGadgets = stackPanel.StackedGadgets.OfType<IDnDGadgetBase>();
                foreach (var child in childGadgets)
                    AddArgumentGadget(child, node);
                node.Expanded = true;
            }
            else
            {
                var grid = _gadget as DnDGrid;
                if (grid != null)
                {
                    // Grid cells get no nodes of their own; the gadgets inside each cell sit
                    // directly under the grid's node.
                    foreach (var child in grid.Gadgets)
                    {
                        var childGadgets = child.ChildGadgets.OfType<IDnDGadgetBase>();
                        foreach (var childGridItem in childGadgets)
                            AddArgumentGadget(childGridItem, node);
                    }
                    node.Expanded = true;
                }
            }

            m_treeView.ContextMenu.AttachToGadget(node, true);
            m_treeView.RequireRender = true;
        }

        private Label MakeItem(string _name)
        {
            return new Label { LayoutID = new LayoutID("name"), Caption = _name, StyleName = "library_tree_label" };
        }
    }
}
