// Stand-in for the editor host (EvdaRenStudio): the toolkit's gadgets. Each keeps its state in
// memory; UserInput is what the host's user typing into it does.
using System;
using System.Collections.Generic;
using System.Linq;
using EvdaRenStudio.Core.Utils;

namespace EvdaRenStudio.GUI.Gadgets
{
	/// <summary>
	/// A gadget that edits a value as text. ValueFromString shows a value without raising
	/// OnValueChanged; only the user's input raises it.
	/// </summary>
	public interface IInputGadget
	{
		WeakEventStruct<Action<string>> OnValueChanged { get; }
		void ValueFromString(string _value);
	}

	public class Label : GUIBase
	{
		private string m_caption;

		public string LocalisationCaption { get; set; }
		public string[] LocalisationArguments { get; set; }
		public bool IsEditing { get; private set; }

		public WeakEventStruct<Action<string, string>> OnEditComplete = new WeakEventStruct<Action<string, string>>();

		public Label()
		{
		}

		public Label(string _caption)
		{
			m_caption = _caption;
		}

		public string Caption
		{
			get => m_caption ?? (LocalisationCaption == null ? null : Language.GetString(LocalisationCaption, LocalisationArguments ?? Array.Empty<object>()));
			set => m_caption = value;
		}

		public void EditLabelInPlace(bool _edit) => IsEditing = _edit;

		/// <summary>
		/// The user finishes an in-place edit with _text.
		/// </summary>
		public override void UserInput(string _text)
		{
			if (!IsEditing)
				throw new InvalidOperationException("The label is not being edited");
			IsEditing = false;
			var old = Caption;
			Caption = _text;
			OnEditComplete.Throw(old, _text);
		}

		public override string Describe()
		{
			var args = LocalisationArguments != null && m_caption == null && Language.GetString(LocalisationCaption) == LocalisationCaption
				? " (" + string.Join(", ", LocalisationArguments) + ")" : "";
			return Caption + args + (IsEditing ? " [editing]" : "");
		}
	}

	public class TextBox : GUIBase, IInputGadget
	{
		public string Text { get; set; } = "";

		public WeakEventStruct<Action<string>> OnTextChanged = new WeakEventStruct<Action<string>>();
		public WeakEventStruct<Action<string>> OnValueChanged { get; } = new WeakEventStruct<Action<string>>();

		public TextBox()
		{
		}

		public TextBox(string _text)
		{
			Text = _text ?? "";
		}

		public void ValueFromString(string _value) => Text = _value;

		public override void UserInput(string _text)
		{
			Text = _text;
			OnTextChanged.Throw(_text);
			OnValueChanged.Throw(_text);
		}

		public override string Describe() => "[" + Text + "]";
	}

	/// <summary>
	/// A button; a command given in its layout runs when it is clicked.
	/// </summary>
	public class Button : GUIBase
	{
		public string Caption { get; set; }
		public string LocalisedLabel { get; set; }
		public string Command { get; set; }

		public WeakEventStruct<Action> OnButtonClick = new WeakEventStruct<Action>();

		public void Click()
		{
			OnButtonClick.Throw();
			if (!string.IsNullOrEmpty(Command))
				Plugins.Command.execute(Command);
		}

		public override string Describe() => "(" + (Caption ?? Language.GetString(LocalisedLabel)) + ")";
	}

	public class CheckBox : GUIBase, IInputGadget
	{
		public bool Checked { get; set; }
		public string Caption { get; set; }

		public WeakEventStruct<Action<string>> OnValueChanged { get; } = new WeakEventStruct<Action<string>>();

		public void ValueFromString(string _value) => Checked = bool.Parse(_value);

		public override void UserInput(string _text)
		{
			Checked = bool.Parse(_text);
			OnValueChanged.Throw(Checked.ToString());
		}

		public override string Describe() => (Checked ? "[x] " : "[ ] ") + Caption + (RequestDisabled ? " (disabled)" : "");
	}

	/// <summary>
	/// A list of items; several may be selected. Its value is the selected captions joined with
	/// ", ", which is also the text of a combination of flags.
	/// </summary>
	public class ListBox : GUIBase, IInputGadget
	{
		public List<GUIBase> Items { get; } = new List<GUIBase>();
		public List<GUIBase> GadgetSelections { get; } = new List<GUIBase>();

		public WeakEventStruct<Action<GUIBase>> OnSelectionChange = new WeakEventStruct<Action<GUIBase>>();
		public WeakEventStruct<Action<string>> OnValueChanged { get; } = new WeakEventStruct<Action<string>>();

		public void AddItem(GUIBase _item) => Items.Add(_item);

		public void AddEnumList(Type _enum)
		{
			foreach (var name in Enum.GetNames(_enum))
				AddItem(new Label(name) { Tag = Enum.Parse(_enum, name) });
		}

		/// <summary>
		/// Selects the item at _index alone; an index outside the list clears the selection and
		/// raises nothing.
		/// </summary>
		public void SelectListItem(int _index, bool _raiseEvent)
		{
			GadgetSelections.Clear();
			if (_index < 0 || _index >= Items.Count)
				return;
			GadgetSelections.Add(Items[_index]);
			if (_raiseEvent)
				OnSelectionChange.Throw(Items[_index]);
		}

		public static string CaptionOf(GUIBase _item) => (_item as Label)?.Caption;

		public void ValueFromString(string _value)
		{
			GadgetSelections.Clear();
			foreach (var part in _value.Split(',').Select(_p => _p.Trim()))
				GadgetSelections.AddRange(Items.Where(_i => CaptionOf(_i) == part));
		}

		public override void UserInput(string _text)
		{
			ValueFromString(_text);
			if (GadgetSelections.Count == 0)
				throw new InvalidOperationException("No item '" + _text + "'");
			OnSelectionChange.Throw(GadgetSelections[0]);
			OnValueChanged.Throw(string.Join(", ", GadgetSelections.Select(CaptionOf)));
		}

		public override string Describe() => "{" + string.Join(", ", GadgetSelections.Select(CaptionOf)) + "} of " + string.Join("|", Items.Select(CaptionOf));
	}

	public class ComboBox : GUIBase, IInputGadget
	{
		public ListBox SelectionListBox { get; } = new ListBox();

		public WeakEventStruct<Action<GUIBase>> OnSelectionChange => SelectionListBox.OnSelectionChange;
		public WeakEventStruct<Action<string>> OnValueChanged => SelectionListBox.OnValueChanged;

		public void AddItem(GUIBase _item) => SelectionListBox.AddItem(_item);

		public void ValueFromString(string _value) => SelectionListBox.ValueFromString(_value);

		public override void UserInput(string _text) => SelectionListBox.UserInput(_text);

		public override string Describe() => SelectionListBox.Describe();
	}

	/// <summary>
	/// Stacks its children from top to bottom.
	/// </summary>
	public class StackPanel : GUIBase
	{
		public IEnumerable<GUIBase> StackedGadgets => ChildGadgets;
	}

	public class ScrollPanel : GUIBase
	{
	}

	public enum eGridResizeMode
	{
		none,
		fillHeight
	}

	public enum eGridLayoutMode
	{
		levelRelative,
		levelAuto
	}

	public class GridLayout
	{
		public float Size;
		public eGridLayoutMode Mode;

		public GridLayout(float _size, eGridLayoutMode _mode)
		{
			Size = _size;
			Mode = _mode;
		}
	}

	public class GridCell : StackPanel
	{
	}

	/// <summary>
	/// Cells in rows; each cell is a child of the grid and holds its own gadgets.
	/// </summary>
	public class Grid : GUIBase
	{
		public int Columns { get; set; } = 1;
		public eGridResizeMode GridResizeMode { get; set; }
		public GridLayout[] GridColumnLayout { get; set; }
		public GridLayout[] GridRowLayout { get; set; }

		public override IList<GUIBase> Gadgets => ChildGadgets.OfType<GridCell>().Cast<GUIBase>().ToList();

		public Grid()
		{
		}

		public Grid(int _columns, int _rows, string _styleName)
		{
			Columns = _columns;
			StyleName = _styleName;
			for (int i = 0; i < _columns * _rows; i++)
				AddChildGadget(new GridCell());
		}

		public void AddChildGadget(GUIBase _gadget, int _row, int _column) => Gadgets[_row * Columns + _column].AddChildGadget(_gadget);
	}

	public class TableGadget : GUIBase
	{
		public string[] Headings { get; private set; }

		public void SetHeadings(string[] _headings) => Headings = _headings;

		public void AddRow(GUIBase[] _cells)
		{
			var row = new StackPanel();
			foreach (var cell in _cells)
				row.AddChildGadget(cell);
			AddChildGadget(row);
		}

		public override string Describe() => string.Join(" | ", Headings ?? Array.Empty<string>());
	}

	public class MenuEntry : GUIBase
	{
		public string Caption { get; set; }
		public Action Action { get; set; }

		public override string Describe() => Caption;
	}

	/// <summary>
	/// A menu of entries; attaching it to a gadget is remembered and does nothing else here.
	/// </summary>
	public class ContextMenu : GUIBase
	{
		public List<GUIBase> AttachedTo { get; } = new List<GUIBase>();

		public void AddEntry(int _group, string _caption, object _icon, object _shortcut, Action _action)
		{
			AddChildGadget(new MenuEntry { Caption = _caption, Action = _action });
		}

		public void AttachToGadget(GUIBase _gadget, bool _recursive = false) => AttachedTo.Add(_gadget);
	}

	public class MenuBarEntry : GUIBase
	{
		public string Caption { get; set; }
		public ContextMenu ContextMenu { get; } = new ContextMenu();

		public MenuBarEntry()
		{
			AddChildGadget(ContextMenu);
		}

		public override string Describe() => Caption;
	}

	/// <summary>
	/// A node of a tree; its content gadget is its only child, its child nodes are Nodes.
	/// </summary>
	public class TreeViewNode : GUIBase
	{
		public TreeViewNode ParentNode { get; private set; }
		public List<TreeViewNode> Nodes { get; } = new List<TreeViewNode>();
		public bool Expanded { get; set; }
		internal TreeView Tree;

		public override IList<GUIBase> Gadgets => Nodes.Cast<GUIBase>().ToList();

		public void AddNode(TreeViewNode _node, int _index = -1)
		{
			_node.ParentNode?.Nodes.Remove(_node);
			_node.ParentNode = this;
			_node.Tree = Tree;
			if (_index < 0 || _index > Nodes.Count)
				Nodes.Add(_node);
			else
				Nodes.Insert(_index, _node);
		}

		/// <summary>
		/// Takes the node out of this one; it is not destroyed and may be added again.
		/// </summary>
		public void RemoveNode(TreeViewNode _node)
		{
			if (Nodes.Remove(_node))
				_node.ParentNode = null;
		}

		public override void Destroy()
		{
			foreach (var node in Nodes.ToList())
				node.Destroy();
			base.Destroy();
		}

		public string Caption => (ChildGadgets.FirstOrDefault() as Label)?.Caption;

		public override string Describe() => Caption + (Tree != null && Tree.SelectedNodes.Contains(this) ? " *" : "");
	}

	/// <summary>
	/// A tree; its top nodes hang under a hidden root node.
	/// </summary>
	public class TreeView : GUIBase
	{
		private readonly TreeViewNode m_root = new TreeViewNode();

		public bool StartExpanded { get; set; }
		public bool AcceptDraggedNodes { get; set; }
		public List<TreeViewNode> SelectedNodes { get; } = new List<TreeViewNode>();
		public TreeViewNode SelectedNode => SelectedNodes.FirstOrDefault();
		public ContextMenu ContextMenu { get; } = new ContextMenu();
		public IList<TreeViewNode> Nodes => m_root.Nodes;

		public WeakEventStruct<Action<TreeViewNode, TreeViewNode, TreeViewNode, int>> OnNodeDropped = new WeakEventStruct<Action<TreeViewNode, TreeViewNode, TreeViewNode, int>>();
		public WeakEventStruct<Action<TreeViewNode>> OnNodeSelected = new WeakEventStruct<Action<TreeViewNode>>();

		public override IList<GUIBase> Gadgets => new List<GUIBase> { m_root };

		public TreeView()
		{
			m_root.Tree = this;
		}

		public TreeViewNode AddNode(GUIBase _content, TreeViewNode _parent = null, int _index = -1)
		{
			var node = new TreeViewNode { Expanded = StartExpanded };
			node.AddChildGadget(_content);
			(_parent ?? m_root).AddNode(node, _index);
			return node;
		}

		public void SelectNode(TreeViewNode _node)
		{
			SelectedNodes.Clear();
			SelectedNodes.Add(_node);
			OnNodeSelected.Throw(_node);
		}

		/// <summary>
		/// Takes the node out of the tree and destroys it.
		/// </summary>
		public void RemoveNode(TreeViewNode _node)
		{
			_node.ParentNode?.RemoveNode(_node);
			SelectedNodes.Remove(_node);
			_node.Destroy();
		}

		public void RemoveAllNodes()
		{
			foreach (var node in m_root.Nodes.ToList())
				RemoveNode(node);
			SelectedNodes.Clear();
		}

		/// <summary>
		/// The user drags _node onto _newParent (null for the top); the tree moves it, then tells
		/// the listeners.
		/// </summary>
		public void MoveNode(TreeViewNode _node, TreeViewNode _newParent, int _index = -1)
		{
			if (!AcceptDraggedNodes && !OnNodeDropped.HasListeners)
				throw new InvalidOperationException("The tree takes no dragged nodes");
			var oldParent = _node.ParentNode;
			var target = _newParent ?? m_root;
			target.AddNode(_node, _index);
			OnNodeDropped.Throw(_node, oldParent, target, _index < 0 ? target.Nodes.Count - 1 : _index);
		}
	}

	/// <summary>
	/// The tab on the host's desktop that holds a module's window.
	/// </summary>
	public class DesktopTab : Window
	{
		public bool IgnoreLayoutSerialization { get; set; }
	}

	/// <summary>
	/// A question with Yes and No, answered by the host's user.
	/// </summary>
	public static class ConfirmDialog
	{
		public enum eResult
		{
			Yes,
			No,
			Cancel
		}

		private class Question : IPrompt
		{
			public string Text;
			public Action<eResult> Callback;

			string IPrompt.Question => Language.GetString(Text) + " (yes, no or cancel)";

			public void Answer(string _answer)
			{
				IDE.Prompts.Remove(this);
				var result = _answer.ToLowerInvariant() switch
				{
					"yes" => eResult.Yes,
					"no" => eResult.No,
					_ => eResult.Cancel
				};
				Callback(result);
			}
		}

		public static void ShowDialog(string _layoutName, Action<eResult> _callback, string _localisedText, string _localisedTitle)
		{
			IDE.Prompts.Add(new Question { Text = _localisedText, Callback = _callback });
		}
	}
}
