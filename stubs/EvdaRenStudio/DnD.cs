// Stand-in for the editor host (EvdaRenStudio): Drag and Drop. Library definitions with a JSON
// Save and Load, the installed gadgets and arguments, nodes, and the conversion of nodes to code.
//
// Placeholders: in an action's "gml" code, $(TAG) stands for the value of the argument gadget
// whose TagName is TAG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD.Actions;
using EvdaRenStudio.DnD.Arguments;
using EvdaRenStudio.DnD.Gadgets;
using EvdaRenStudio.DnD.Definitions;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;

namespace EvdaRenStudio.DnD.Definitions
{
	public enum eActionType
	{
		ACTIONTYPE_NORMAL,
		ACTIONTYPE_QUESTION,
		ACTIONTYPE_BLOCK
	}

	public enum eActionCategory
	{
		FEATURED,
		COMMON,
		ADVANCED
	}

	[Flags]
	public enum eActionProperties
	{
		NORMAL = 0,
		RELATIVE = 1,
		NOT = 2,
		HIDDEN = 4
	}

	public class DnDActionDefinitionCode
	{
		public string Entry { get; set; }

		public DnDActionDefinitionCode()
		{
		}

		public DnDActionDefinitionCode(string _entry)
		{
			Entry = _entry;
		}
	}

	public class DnDActionDefinition
	{
		public string Name { get; set; }
		public string Namespace { get; set; }
		public string DisplayName { get; set; }
		public string LayoutName { get; set; }
		public string InputItems { get; set; }
		public string ImageFileName { get; set; }
		public string Description { get; set; }
		public eActionType ActionType { get; set; }
		public eActionCategory Category { get; set; }
		public string Story { get; set; }
		public bool ShowStory { get; set; }
		public eActionProperties ActionProperties { get; set; }
		public double Version { get; set; }
		public string Tags { get; set; }
		public Dictionary<string, DnDActionDefinitionCode> Codes { get; set; } = new Dictionary<string, DnDActionDefinitionCode>();

		public DnDActionDefinition()
		{
		}

		public DnDActionDefinition(string _name, string _namespace, string _displayName)
		{
			Name = _name;
			Namespace = _namespace;
			DisplayName = _displayName;
		}
	}

	public class DnDActionSection
	{
		public string Name { get; set; }
		public string Namespace { get; set; }
		public string DisplayName { get; set; }
		public string FeatureFlag { get; set; }
		public Dictionary<string, DnDActionSection> Sections { get; set; }
		public Dictionary<string, DnDActionDefinition> Actions { get; set; } = new Dictionary<string, DnDActionDefinition>();

		public DnDActionSection()
		{
		}

		public DnDActionSection(string _name, string _namespace, string _featureFlag)
		{
			Name = _name;
			Namespace = _namespace;
			FeatureFlag = _featureFlag;
		}
	}

	public class DnDActionLibrary
	{
		private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions
		{
			WriteIndented = true,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			Converters = { new JsonStringEnumConverter() }
		};

		public string Name { get; set; }
		public Dictionary<string, DnDActionSection> Sections { get; set; } = new Dictionary<string, DnDActionSection>();

		public DnDActionLibrary()
		{
		}

		public DnDActionLibrary(string _name)
		{
			Name = _name;
		}

		public string Save() => JsonSerializer.Serialize(this, s_options);

		public static DnDActionLibrary Load(string _file)
		{
			return JsonSerializer.Deserialize<DnDActionLibrary>(File.ReadAllText(FileAPI.FileSystem.Resolve(_file)), s_options);
		}
	}
}

namespace EvdaRenStudio.DnD
{
	public delegate void GadgetPropertyChanged(object _sender, string _property, object _value);

	public enum eDnDConversionFlags
	{
		None
	}

	public interface IDnDGadgetBase
	{
		string LocalisedGadgetName { get; }
		int GroupIndex { get; set; }
		IEnumerable<PropertyInfo> GetEditableProperties();
	}

	public interface IDnDGadget : IDnDGadgetBase
	{
	}

	public interface IDnDArgumentGadget : IDnDGadgetBase
	{
		string TagName { get; set; }
		string Name { get; }
		string Organization { get; }
		WeakEventStruct<GadgetPropertyChanged> OnPropertyChanged { get; }
	}

	public struct DndGadgetInfo
	{
		public Type Type;
		public string Name;
		public string Organization;
		public string LocalisedName;
	}

	/// <summary>
	/// A gadget showing an action's layout, found by the action's LayoutName.
	/// </summary>
	public class DnDNode : GUIBase
	{
		public DnDAction Action { get; }

		public string Name => Action?.Definition.DisplayName;

		public DnDNode()
		{
		}

		public DnDNode(DnDAction _action, object _owner, bool _collapsed)
		{
			Action = _action;
			var gadgets = IDE.WindowManager.CreateLayout(_action.Definition.LayoutName);
			foreach (var gadget in gadgets?.OfType<GUIBase>() ?? Enumerable.Empty<GUIBase>())
				AddChildGadget(gadget);
		}
	}

	public static class DnDManager
	{
		private static readonly Type[] s_gadgets = { typeof(DnDStackPanel), typeof(DnDGrid), typeof(DnDLabel) };
		private static readonly Type[] s_arguments =
		{
			typeof(DnDExpressionInput), typeof(DnDBooleanInput), typeof(DnDColorPicker),
			typeof(DnDResourceSelection), typeof(DnDDirectionalInput), typeof(DnDIsRelative)
		};

		/// <summary>
		/// Drag and Drop gadgets come with a size in pixels.
		/// </summary>
		internal static void SetSize(GUIBase _gadget, float _width, float _height)
		{
			_gadget.Width = new GUIAlignmentInput(_width, eGUIAlignmentMode.PIXEL);
			_gadget.Height = new GUIAlignmentInput(_height, eGUIAlignmentMode.PIXEL);
		}

		public static IEnumerable<DndGadgetInfo> GetInstalledGadgets() => s_gadgets.Select(Info).ToList();

		public static IEnumerable<DndGadgetInfo> GetInstalledArguments() => s_arguments.Select(Info).ToList();

		private static DndGadgetInfo Info(Type _type)
		{
			var gadget = (IDnDGadgetBase)Activator.CreateInstance(_type);
			var argument = gadget as IDnDArgumentGadget;
			return new DndGadgetInfo
			{
				Type = _type,
				Name = argument?.Name ?? _type.Name,
				Organization = argument?.Organization ?? DnDArgument.ORGANIZATION,
				LocalisedName = gadget.LocalisedGadgetName
			};
		}

		/// <summary>
		/// Gives the code of the nodes: each action's "gml" code, with $(TAG) replaced by the value
		/// of the node's argument gadget tagged TAG.
		/// </summary>
		public static void SaveDocumentAsync(List<DnDNode> _nodes, object _context, Action<string> _onResult, eDnDConversionFlags _flags)
		{
			var code = new StringBuilder();
			foreach (var node in _nodes)
			{
				if (node.Action == null || !node.Action.Definition.Codes.TryGetValue("gml", out var entry))
					continue;
				var text = entry.Entry ?? "";
				foreach (var argument in GUIBase.Tree(node).OfType<DnDArgument>().Where(_a => !string.IsNullOrEmpty(_a.TagName)))
					text = text.Replace("$(" + argument.TagName + ")", argument.Value);
				code.AppendLine(text);
			}
			_onResult(code.ToString());
		}
	}
}

namespace EvdaRenStudio.DnD.Actions
{
	/// <summary>
	/// The host's action, made from a definition.
	/// </summary>
	public class DnDAction
	{
		public DnDActionDefinition Definition { get; }

		public DnDAction(DnDActionDefinition _definition, object _owner)
		{
			Definition = _definition;
		}
	}
}

namespace EvdaRenStudio.DnD.Gadgets
{
	public class DnDStackPanel : StackPanel, IDnDGadget
	{
		public int GroupIndex { get; set; } = -1;
		public string LocalisedGadgetName => "Stack Panel";

		public DnDStackPanel()
		{
			DnDManager.SetSize(this, 200, 100);
		}

		public IEnumerable<PropertyInfo> GetEditableProperties() => Array.Empty<PropertyInfo>();
	}

	public class DnDGrid : Grid, IDnDGadget
	{
		public int GroupIndex { get; set; } = -1;
		public string LocalisedGadgetName => "Grid";

		public DnDGrid() : base(2, 1, "dnd_grid")
		{
			DnDManager.SetSize(this, 200, 100);
		}

		public IEnumerable<PropertyInfo> GetEditableProperties() => Array.Empty<PropertyInfo>();
	}

	public class DnDLabel : Label, IDnDGadget
	{
		public int GroupIndex { get; set; } = -1;
		public string LocalisedGadgetName => "Label";

		public DnDLabel()
		{
			DnDManager.SetSize(this, 100, 24);
		}

		public IEnumerable<PropertyInfo> GetEditableProperties() => new[] { typeof(Label).GetProperty("Caption") };
	}
}

namespace EvdaRenStudio.DnD.Arguments
{
	/// <summary>
	/// An argument of an action; its Value is what the user gives it, its TagName names it in the
	/// action's code.
	/// </summary>
	public abstract class DnDArgument : GUIBase, IDnDArgumentGadget, IInputGadget
	{
		internal const string ORGANIZATION = "EvdaRen";
		private string m_tagName = "";

		public int GroupIndex { get; set; } = -1;
		public string Value { get; set; }
		public string Organization => ORGANIZATION;
		public string Name { get; }
		public string LocalisedGadgetName => Name;

		public WeakEventStruct<GadgetPropertyChanged> OnPropertyChanged { get; } = new WeakEventStruct<GadgetPropertyChanged>();
		public WeakEventStruct<Action<string>> OnValueChanged { get; } = new WeakEventStruct<Action<string>>();

		protected DnDArgument(string _name, string _value)
		{
			Name = _name;
			Value = _value;
			DnDManager.SetSize(this, 200, 24);
		}

		public string TagName
		{
			get => m_tagName;
			set
			{
				m_tagName = value;
				OnPropertyChanged.Throw(this, "TagName", value);
			}
		}

		public virtual IEnumerable<PropertyInfo> GetEditableProperties() => new[] { typeof(DnDArgument).GetProperty("TagName") };

		public void ValueFromString(string _value) => Value = _value;

		public override void UserInput(string _text)
		{
			Value = _text;
			OnValueChanged.Throw(_text);
		}

		public override string Describe() => TagName + " = " + Value;
	}

	public class DnDExpressionInput : DnDArgument
	{
		public bool IsTemp { get; set; }

		public DnDExpressionInput() : base("Expression", "0")
		{
		}
	}

	public class DnDBooleanInput : DnDArgument
	{
		public DnDBooleanInput() : base("Boolean", "false")
		{
		}
	}

	public class DnDColorPicker : DnDArgument
	{
		public DnDColorPicker() : base("Colour", "$FFFFFFFF")
		{
		}
	}

	public class DnDResourceSelection : DnDArgument
	{
		public DnDResourceSelection() : base("Resource", "noone")
		{
		}
	}

	public class DnDDirectionalInput : DnDArgument
	{
		public DnDDirectionalInput() : base("Direction", "0")
		{
		}
	}

	public class DnDIsRelative : DnDArgument
	{
		public DnDIsRelative() : base("Relative", "false")
		{
		}
	}
}
