// Stand-in for the editor host (EvdaRenStudio): the host's user. Takes one input a line, acts on
// the gadgets on screen as a user would, runs one render pass, and prints the screen as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.KeyboardShortcuts;
using EvdaRenStudio.Plugins;

namespace EvdaRenStudio
{
	/// <summary>
	/// A target names a gadget by its id, its class, a tree node's caption, or the name of a
	/// property row (the row's input is meant); "#N" takes the Nth match, "a/b" looks for b in a.
	/// Windows opened last are searched first.
	/// </summary>
	public static class UserInput
	{
		public const string HELP =
			"type TARGET TEXT | edit TEXT | click TARGET | close WINDOW | select TARGET [ITEM] | doubleclick NODE | " +
			"move NODE [NEWPARENT] [INDEX] | drop NODE TARGET X Y | mousedown|mousemove|mouseup TARGET X Y | " +
			"answer TEXT | press HOTKEY | screen | COMMAND | HOTKEY";

		/// <summary>
		/// Carries out one line of input, then runs a render pass.
		/// </summary>
		public static void Run(string _line)
		{
			var words = Split(_line);
			if (words.Count == 0)
				return;
			var rest = Rest(words, 1);
			switch (words[0])
			{
				case "type":
					Find(words[1]).UserInput(Rest(words, 2));
					break;
				case "edit":
					var label = All().OfType<Label>().LastOrDefault(_l => _l.IsEditing) ?? throw new InvalidOperationException("No label is being edited");
					label.UserInput(rest);
					break;
				case "click":
					Click(Find(rest));
					break;
				case "close":
					Find<Window>(rest).Close();
					break;
				case "select":
					Select(words);
					break;
				case "doubleclick":
					var clicked = Find<TreeViewNode>(rest);
					clicked.Tree.SelectNode(clicked);
					clicked.OnMouseLeftDoubleClick.Throw(0f, 0f, eMouseButtons.Left);
					break;
				case "move":
					var moved = Find<TreeViewNode>(words[1]);
					moved.Tree.MoveNode(moved, words.Count > 2 ? Find<TreeViewNode>(words[2]) : null, words.Count > 3 ? int.Parse(words[3]) : -1);
					break;
				case "drop":
					Drop(Find<TreeViewNode>(words[1]), Find(words[2]), Number(words[3]), Number(words[4]));
					break;
				case "mousedown":
					Find(words[1]).OnMouseDown.Throw(Number(words[2]), Number(words[3]), eMouseButtons.Left);
					break;
				case "mousemove":
					Find(words[1]).OnMouseOver.Throw(Number(words[2]), Number(words[3]), eMouseButtons.Left);
					break;
				case "mouseup":
					Find(words[1]).OnMouseUp.Throw(Number(words[2]), Number(words[3]), eMouseButtons.Left);
					break;
				case "answer":
				case "yes":
				case "no":
				case "cancel":
					var prompt = IDE.Prompts.LastOrDefault() ?? throw new InvalidOperationException("Nothing is asked");
					prompt.Answer(words[0] == "answer" ? rest : words[0]);
					break;
				case "press":
					if (!KeyboardShortcutManager.Press(rest))
						throw new InvalidOperationException("No shortcut '" + rest + "'");
					break;
				case "screen":
					break;
				default:
					if (!Command.Exists(_line.Trim()) && KeyboardShortcutManager.Press(_line.Trim()))
						break;
					if (!Command.execute(_line.Trim()))
						throw new InvalidOperationException("Unknown input '" + _line.Trim() + "'. " + HELP);
					break;
			}
			IDE.WindowManager.Render();
		}

		private static void Click(GUIBase _gadget)
		{
			switch (_gadget)
			{
				case Button button:
					button.Click();
					break;
				case CheckBox checkBox:
					checkBox.UserInput((!checkBox.Checked).ToString());
					break;
				case MenuEntry entry:
					entry.Action();
					break;
				default:
					_gadget.OnMouseDown.Throw(0f, 0f, eMouseButtons.Left);
					_gadget.OnMouseUp.Throw(0f, 0f, eMouseButtons.Left);
					break;
			}
		}

		private static void Select(List<string> _words)
		{
			GUIBase target;
			try
			{
				target = Find<TreeViewNode>(_words[1]);
			}
			catch (InvalidOperationException)
			{
				target = Find(_words[1]);
			}
			if (target is TreeViewNode node)
				node.Tree.SelectNode(node);
			else
				target.UserInput(string.Join(" ", _words.Skip(2)));
		}

		/// <summary>
		/// Drags a tree node onto _target at (_x, _y) in _target's space: the drop goes to the
		/// innermost gadget there that takes drops, or where that gadget redirects it.
		/// </summary>
		private static void Drop(TreeViewNode _node, GUIBase _target, float _x, float _y)
		{
			var dragged = new List<GUIBase> { _node };
			var taker = GUIBase.Tree(_target).Where(_g => _g.OnGadgetDropped.HasListeners).LastOrDefault()
				?? throw new InvalidOperationException("Nothing there takes a drop");
			if (taker.OnWillAcceptDragGadget.HasListeners && !(bool)taker.OnWillAcceptDragGadget.Throw(dragged, _x, _y))
				throw new InvalidOperationException("The drop is refused");
			if (taker.OnPreviewDropTarget.HasListeners)
				taker = (GUIBase)taker.OnPreviewDropTarget.Throw(dragged, _x, _y) ?? taker;
			taker.OnGadgetDropped.Throw(dragged, _x, _y);
		}

		public static GUIBase Find(string _target) => Find<GUIBase>(_target);

		public static T Find<T>(string _target) where T : GUIBase
		{
			IEnumerable<GUIBase> scope = IDE.WindowManager.Windows.AsEnumerable().Reverse().SelectMany(GUIBase.Tree);
			var parts = _target.Split('/');
			for (int i = 0; i < parts.Length; i++)
			{
				var name = parts[i];
				var nth = 1;
				var hash = name.LastIndexOf('#');
				if (hash > 0 && int.TryParse(name.Substring(hash + 1), out nth))
					name = name.Substring(0, hash);
				else
					nth = 1;
				var matches = scope.SelectMany(_g => Matches(_g, name)).Distinct();
				var found = (i == parts.Length - 1 ? matches.OfType<T>() : matches).Skip(nth - 1).FirstOrDefault()
					?? throw new InvalidOperationException("No gadget '" + _target + "' on screen");
				if (i == parts.Length - 1)
					return (T)found;
				scope = GUIBase.Tree(found).Skip(1);
			}
			throw new InvalidOperationException("No gadget '" + _target + "'");
		}

		private static IEnumerable<GUIBase> Matches(GUIBase _gadget, string _name)
		{
			if (_gadget.LayoutID?.Name == _name || _gadget.GetType().Name == _name || (_gadget as TreeViewNode)?.Caption == _name)
				yield return _gadget;
			if (_gadget.LayoutID?.Name == "panel_name" && _gadget.ChildGadgets.OfType<Label>().Any(_l => _l.Caption == _name))
			{
				var input = _gadget.parent?.FindGadget("panel_property")?.ChildGadgets.FirstOrDefault();
				if (input != null)
					yield return input;
			}
		}

		private static IEnumerable<GUIBase> All() => IDE.WindowManager.Windows.ToList().SelectMany(GUIBase.Tree);

		/// <summary>
		/// The screen as text: each open window with its gadgets nested (class, id, what it
		/// shows), then what is asked of the user.
		/// </summary>
		public static string Screen()
		{
			var text = new StringBuilder();
			foreach (var window in IDE.WindowManager.Windows)
				Print(window, 0, text);
			foreach (var prompt in IDE.Prompts)
				text.AppendLine("? " + prompt.Question);
			return text.ToString();
		}

		private static void Print(GUIBase _gadget, int _depth, StringBuilder _text)
		{
			if (_gadget is TreeViewNode node)
			{
				_text.Append(' ', _depth * 2).AppendLine("- " + node.Describe());
				foreach (var child in node.Nodes)
					Print(child, _depth + 1, _text);
				return;
			}
			var name = _gadget.FindGadget("panel_name", false);
			var input = _gadget.FindGadget("panel_property", false)?.ChildGadgets.FirstOrDefault();
			if (name != null && input != null)
			{
				_text.Append(' ', _depth * 2).AppendLine("row " + name.ChildGadgets.OfType<Label>().FirstOrDefault()?.Caption + ": " + input.Describe());
				return;
			}
			_text.Append(' ', _depth * 2).Append(_gadget.GetType().Name);
			if (_gadget.LayoutID != null)
				_text.Append(" #" + _gadget.LayoutID.Name);
			var shown = _gadget.Describe();
			if (!string.IsNullOrEmpty(shown))
				_text.Append(" " + shown);
			if (_gadget is DnD.IDnDGadgetBase)
				_text.Append(" @" + _gadget.GetArea());
			_text.AppendLine();
			var children = _gadget is TreeView tree ? tree.Nodes.Cast<GUIBase>() : _gadget.ChildGadgets;
			foreach (var child in children)
				Print(child, _depth + 1, _text);
		}

		private static float Number(string _text) => float.Parse(_text, CultureInfo.InvariantCulture);

		/// <summary>
		/// Words split at spaces; "double quotes" keep spaces in one word.
		/// </summary>
		private static List<string> Split(string _line)
		{
			var words = new List<string>();
			var word = new StringBuilder();
			var quoted = false;
			foreach (var c in _line.Trim() + " ")
			{
				if (c == '"')
				{
					quoted = !quoted;
					continue;
				}
				if (c == ' ' && !quoted)
				{
					if (word.Length > 0)
						words.Add(word.ToString());
					word.Clear();
					continue;
				}
				word.Append(c);
			}
			return words;
		}

		/// <summary>
		/// The words after the first _count, joined by single spaces.
		/// </summary>
		private static string Rest(List<string> _words, int _count) => string.Join(" ", _words.Skip(_count));
	}
}
