/*
 * Mirrors a DnD library as an editable tree in the window's "tree_library" TreeView and turns the
 * edited tree back into a DnDLibrary. SetLibrary fills the tree from a library, tagging each node
 * with its DnDLibrary, DnDSection or DnDAction and recording every action node in m_actionNodes.
 * Edits (adding, removing, renaming or dropping nodes) change only the tree and the tagged
 * objects, so the hierarchy lives in the tree until Build walks it and creates fresh sections that
 * hold the same action objects. Section additions and action removals are announced through the
 * two weak events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DnDMaker.DnD;
using EvdaRenStudio;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Layout;
using EvdaRenStudio.Plugins;

namespace DnDMaker
{
    internal class Library
    {
        #region Public fields
        /// <summary>
        /// Raised with the new DnDSection after AddSection has created its node and started the
        /// rename.
        /// </summary>
        public WeakEventStruct<SectionAdded> OnAddedSection = new WeakEventStruct<SectionAdded>();
        /// <summary>
        /// Raised once for every action node removed, including actions nested under a removed
        /// section, before its node leaves the tree.
        /// </summary>
        public WeakEventStruct<ActionRemoved> OnRemoveAction = new WeakEventStruct<ActionRemoved>();
        #endregion

        #region Private fields
        private readonly DnDMakerModule m_module;
        private readonly TreeView m_treeView;

        /// <summary>
        /// Holds the "Default" section that Build creates for actions found outside any section;
        /// Build resets it to null so each build creates at most one.
        /// </summary>
        private DnDSection m_fallbackSection;
        private TreeViewNode m_libraryNode;
        /// <summary>
        /// Maps each action to the node showing it; Select uses it for lookup and drops entries
        /// whose node has been destroyed.
        /// </summary>
        private IDictionary<DnDAction, TreeViewNode> m_actionNodes = new Dictionary<DnDAction, TreeViewNode>();
        #endregion


        #region Constructors
        /// <summary>
        /// Needs a window containing a TreeView named "tree_library"; enabling dragged nodes is
        /// what lets NodeDropped run.
        /// </summary>
        public Library(DnDMakerModule _module, Window _window)
        {
            m_module = _module;
            m_treeView = _window.FindGadget<TreeView>("tree_library");
            m_treeView.StartExpanded = true;
            m_treeView.AcceptDraggedNodes = true;
            m_treeView.OnNodeDropped.DoEveryTime(NodeDropped);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Dropping a node onto an action node is undone: the node is moved back under its old
        /// parent and a popup is shown. A drop onto any other node is left as it is.
        /// </summary>
        private void NodeDropped(TreeViewNode _gadgetdropped, TreeViewNode _oldparent, TreeViewNode _newparent, int _newindex)
        {
            DnDAction action = _newparent.Tag as DnDAction;
            if (action == null)
            {
                return;
            }

            m_module.ShowPopUp("GMLVisualMaker_CantParentAction");
            _newparent.RemoveNode(_gadgetdropped);
            _oldparent.AddNode(_gadgetdropped);
            m_module.EditSection();
        }

        private void MouseDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_treeView.SelectedNode == null)
            {
                return;
            }

            // Runs the edit command only when something is selected, so a double click never acts
            // on an empty selection.
            Command.execute("dndmaker_editnode");
        }
        #endregion


        #region Public methods
        /// <summary>
        /// Returns null until SetLibrary has run. The new library keeps the name and translation
        /// files of the tagged one, but its sections are rebuilt from the tree's current shape.
        /// </summary>
        public DnDLibrary Build()
        {
            DnDLibrary root = m_libraryNode?.Tag as DnDLibrary;
            if (root == null)
            {
                return null;
            }

            DnDLibrary ret = new DnDLibrary(root.LibraryName);
            ret.TranslationFiles = root.TranslationFiles;
            m_fallbackSection = null;

            BuildStructureRecursively(ret, null, m_libraryNode);
            return ret;
        }

        /// <summary>
        /// Walks _parent's child nodes in order. Each section node is copied into a new DnDSection
        /// and recursed into, so actions beneath it land in that copy. Each action is added to
        /// _section itself rather than copied. Nodes with other tags are skipped. Example: Library
        /// → [ActionA, Section1 → [ActionB]] gives sections Default(ActionA) and Section1(ActionB),
        /// with Default first because ActionA is met first.
        /// </summary>
        private void BuildStructureRecursively(ISectionOwner _owner, DnDSection _section,
                                               TreeViewNode _parent)
        {
            foreach (TreeViewNode node in _parent.Nodes)
            {
                DnDSection nodeSection = node.Tag as DnDSection;
                if (nodeSection != null)
                {
                    DnDSection newsection = new DnDSection(nodeSection.SectionName, nodeSection.DisplayName,
                                                           nodeSection.FeatureFlag);
                    _owner.AddSection(newsection);
                    BuildStructureRecursively(newsection, newsection, node);
                    continue;
                }

                DnDAction action = node.Tag as DnDAction;
                if (action == null)
                {
                    continue;
                }

                // _section is null only at library level, because the recursion always passes the
                // new section, so the fallback section is always added to the library.
                if (_section == null)
                {
                    if (m_fallbackSection == null)
                    {
                        m_fallbackSection = new DnDSection("Default", "GMStdCatDefault", "");
                        _owner.AddSection(m_fallbackSection);
                    }
                    _section = m_fallbackSection;
                }
                _section.AddAction(action);
            }
        }

        /// <summary>
        /// Replaces the whole tree and the action map. Only the library's sections and their
        /// contents get nodes.
        /// </summary>
        public void SetLibrary(DnDLibrary _library)
        {
            m_treeView.RemoveAllNodes();
            m_libraryNode = m_treeView.AddNode(CreateTreeLabel(_library.LibraryName));
            m_libraryNode.Tag = _library;
            m_treeView.ContextMenu.AttachToGadget(m_libraryNode);
            m_actionNodes = new Dictionary<DnDAction, TreeViewNode>();

            foreach (DnDSection section in _library.GetSections())
            {
                // CreateSectionNode expands the library node. Each CreateActionNode call below
                // then collapses sectionNode, and AddSubsections expands it again if it has child
                // sections. A section holding only actions therefore ends collapsed, while one
                // with subsections ends expanded.
                TreeViewNode sectionNode = CreateSectionNode(section, m_libraryNode);

                foreach (DnDAction action in section.GetActions())
                {
                    CreateActionNode(action, sectionNode, false);
                }
                AddSubsections(section, sectionNode);
            }
        }

        private void AddSubsections(DnDSection _section, TreeViewNode _parent)
        {
            foreach (DnDSection section in _section.GetSections())
            {
                TreeViewNode sectionNode = CreateSectionNode(section, _parent);

                foreach (DnDAction action in section.GetActions())
                {
                    CreateActionNode(action, sectionNode, false);
                }
                AddSubsections(section, sectionNode);
            }
        }

        /// <summary>
        /// An empty _name falls back to the localized default name. The section is placed under the
        /// closest section to the current selection, or under the library node if there is none.
        /// </summary>
        public void AddSection(string _name = "")
        {
            if (m_libraryNode == null || m_treeView == null)
            {
                return;
            }

            // The DnDSection is only tagged on its node and not added to any parent object. Build
            // attaches it according to its place in the tree.
            DnDSection section = new DnDSection(String.IsNullOrEmpty(_name) ? Language.GetString("GMLVisualMaker_NewSection") : _name,
                                                "GMStdCatDefault", "");
            TreeViewNode node = CreateSectionNode(section, GetClosestSection(m_treeView.SelectedNode));
            m_treeView.SelectNode(node);
            RenameSelectedNode();
            if (OnAddedSection.HasListeners)
            {
                OnAddedSection.Throw(section);
            }
        }

        /// <summary>
        /// Climbs parent nodes until it finds a node tagged with a DnDSection. Reaching a null node
        /// yields the library node.
        /// </summary>
        private TreeViewNode GetClosestSection(TreeViewNode _current)
        {
            if (_current == null)
            {
                return m_libraryNode;
            }

            if (_current.Tag is DnDSection)
            {
                return _current;
            }

            return GetClosestSection(_current.ParentNode);
        }

        public void RemoveSectionOrAction()
        {
            if (m_libraryNode == null || m_treeView == null)
            {
                return;
            }

            // Iterates over a copy of the selection, because removing nodes can change the
            // selection while the loop runs.
            foreach (TreeViewNode node in m_treeView.SelectedNodes.ToList())
            {
                if (node == m_libraryNode)
                {
                    m_module.ShowPopUp("GMLVisualMaker_CannotDeleteLibrary");
                    continue;
                }
                DnDAction action = node.Tag as DnDAction;
                if (action != null && OnRemoveAction.HasListeners)
                {
                    OnRemoveAction.Throw(action);
                }
                // Children are removed first, depth-first, so every nested action raises
                // OnRemoveAction before its section disappears.
                RemoveChildNodes(node);
                m_treeView.RemoveNode(node);
            }
        }

        /// <summary>
        /// Handles a node's children the same way RemoveSectionOrAction handles the selected nodes,
        /// again copying the child list before removing from it.
        /// </summary>
        private void RemoveChildNodes(TreeViewNode _parent)
        {
            foreach (TreeViewNode node in _parent.Nodes.ToList())
            {
                if (node == m_libraryNode)
                {
                    m_module.ShowPopUp("GMLVisualMaker_CannotDeleteLibrary");
                    continue;
                }
                DnDAction action = node.Tag as DnDAction;
                if (action != null && OnRemoveAction.HasListeners)
                {
                    OnRemoveAction.Throw(action);
                }
                RemoveChildNodes(node);
                _parent.RemoveNode(node);
            }
        }

        /// <summary>
        /// Puts the "name" label of each selected node into in-place editing. The one-shot handler
        /// then writes the new text to whichever object the node is tagged with. Nodes without such
        /// a label are skipped.
        /// </summary>
        public void RenameSelectedNode()
        {
            if (m_libraryNode == null || m_treeView == null)
            {
                return;
            }

            foreach (TreeViewNode node in m_treeView.SelectedNodes)
            {
                Label nameLabel = node.FindGadget<Label>("name");
                if (nameLabel == null)
                {
                    continue;
                }

                nameLabel.EditLabelInPlace(true);
                String currentName = nameLabel.Caption;
                nameLabel.OnEditComplete.DoOnce(
                    (_old, _rename) =>
                        {
                            // An unchanged name leaves the tagged object untouched.
                            if (_rename == currentName)
                            {
                                return;
                            }

                            {
                                DnDLibrary library = node.Tag as DnDLibrary;
                                if (library != null)
                                {
                                    // The library name is stripped of invalid file-name characters
                                    // before it is stored.
                                    library.LibraryName = GetSafeFileName(_rename);
                                    return;
                                }
                            }

                            {
                                DnDSection section = node.Tag as DnDSection;
                                if (section != null)
                                {
                                    section.SectionName = _rename;
                                    return;
                                }
                            }

                            {
                                DnDAction action = node.Tag as DnDAction;
                                if (action == null)
                                {
                                    return;
                                }
                                action.ActionName = _rename;

                            }
                        });
            }
        }

        /// <summary>
        /// Removes every occurrence of each character from EvdaRenPath.GetInvalidFileNameChars. For
        /// example, if '?' is one of them, "a?b" becomes "ab".
        /// </summary>
        private string GetSafeFileName(string _path)
        {
            return EvdaRenPath.GetInvalidFileNameChars().Aggregate(_path,
                                                                (_current, _forbidden) => _current.Replace(_forbidden.ToString(), ""));
        }

        public void AddAction(DnDAction _action, bool _expand)
        {
            if (m_libraryNode == null || m_treeView == null)
            {
                return;
            }

            // Starts from the first selected node and climbs to the nearest section. Reaching the
            // library node or a null node falls back to the library node.
            TreeViewNode targetSection = m_treeView.SelectedNodes.FirstOrDefault();
            while (targetSection != null && targetSection != m_libraryNode && (targetSection.Tag as DnDSection == null))
            {
                targetSection = targetSection.ParentNode;
            }
            if (targetSection == null)
            {
                targetSection = m_libraryNode;
            }
            
            TreeViewNode node = CreateActionNode(_action, targetSection, _expand);
            m_treeView.SelectNode(node);
            RenameSelectedNode();
        }

        private TreeViewNode CreateActionNode(DnDAction _action, TreeViewNode _section, bool _expand)
        {
            // Dictionary.Add below throws ArgumentException if this action already has a node in
            // the map.
            TreeViewNode node = m_treeView.AddNode(CreateTreeLabel(_action.ActionName), _section);
            node.StyleName = "library_tree_node";
            node.Tag = _action;
            node.OnMouseLeftDoubleClick.DoEveryTime(MouseDoubleClick);
            _section.Expanded = _expand;
            m_actionNodes.Add(_action, node);
            m_treeView.ContextMenu.AttachToGadget(node);

            Label label = node.FindGadget<Label>("name");
            // The label is captured so that any later ActionName change notification from the
            // action updates this node's caption.
            _action.PropertyChanged += (_sender, _e) =>
            {
                if (_e.PropertyName == "ActionName")
                {
                    label.Caption = _action.ActionName;
                }
            };
            return node;
        }

        private TreeViewNode CreateSectionNode(DnDSection _section, TreeViewNode _parentSection)
        {
            TreeViewNode node = m_treeView.AddNode(CreateTreeLabel(_section.SectionName), _parentSection);
            node.StyleName = "library_tree_node";
            node.Tag = _section;
            node.OnMouseLeftDoubleClick.DoEveryTime(MouseDoubleClick);
            // Adding a section always expands its parent so the new node is visible.
            _parentSection.Expanded = true;
            m_treeView.ContextMenu.AttachToGadget(node);
            return node;
        }

        public void Select(DnDAction _action)
        {
            TreeViewNode node;

            if (!m_actionNodes.TryGetValue(_action, out node))
            {
                return;
            }

            // A stale entry whose node is gone is removed, so the next lookup fails fast.
            if (node == null || node.Destroyed)
            {
                m_actionNodes.Remove(_action);
                return;
            }

            m_treeView.SelectNode(node);
        }

        private Label CreateTreeLabel(String _name)
        {
            Label label = new Label();
            label.LayoutID = new LayoutID("name");
            label.Caption = _name;
            label.StyleName = "library_tree_label";
            return label;
        }

        /// <summary>
        /// Looks only at the first selected node and returns null if that node is not an action.
        /// </summary>
        public DnDAction GetSelectedAction()
        {
            TreeViewNode node = m_treeView.SelectedNodes.FirstOrDefault();
            if (node == null)
            {
                return null;
            }
            return node.Tag as DnDAction;
        }

        /// <summary>
        /// Returns the section holding the first selected node. It returns null when the climb ends
        /// at the library node, because that node is tagged with a DnDLibrary.
        /// </summary>
        public DnDSection GetSelectedSection()
        {
            TreeViewNode node = m_treeView.SelectedNodes.FirstOrDefault();
            while (node != null && node != m_libraryNode && (node.Tag as DnDSection == null))
            {
                node = node.ParentNode;
            }
            if (node == null)
            {
                node = m_libraryNode;
            }
            return node.Tag as DnDSection;
        }

        public ICollection<DnDAction> GetAllActions()
        {
            // Returns a live view of the current map. SetLibrary replaces the map, so a collection
            // obtained earlier keeps showing the old entries.
            return m_actionNodes.Keys;
        }
        #endregion
    }
}
