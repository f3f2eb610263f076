// Stand-in for the editor host (EvdaRenStudio): windows and layouts. A layout file is a root
// element whose children are <layout layout_name="NAME">, each holding one gadget element; a
// gadget element is named by its class, "id" is its LayoutID, other attributes are its plain
// settable properties, and child elements are its children.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using EvdaRenStudio.FileAPI;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Layout;

namespace EvdaRenStudio.GUI.Layout
{
	public class LayoutID
	{
		public string Name { get; }

		public LayoutID(string _name)
		{
			Name = _name;
		}

		public override bool Equals(object _other) => _other is LayoutID id && id.Name == Name;

		public override int GetHashCode() => Name?.GetHashCode() ?? 0;

		public override string ToString() => Name;
	}

	public static class LayoutManager
	{
		private static readonly Dictionary<string, XmlElement> s_layouts = new Dictionary<string, XmlElement>();

		public static XmlDocument CreateLayoutDocument()
		{
			var document = new XmlDocument();
			document.AppendChild(document.CreateElement("layouts"));
			return document;
		}

		/// <summary>
		/// Adds an empty layout element of that name to the document and returns it.
		/// </summary>
		public static XmlElement CreateLayoutNode(XmlDocument _document, LayoutID _id)
		{
			var element = _document.CreateElement("layout");
			element.SetAttribute("layout_name", _id.Name);
			_document.DocumentElement.AppendChild(element);
			return element;
		}

		/// <summary>
		/// Registers every layout of the file; _ids, when given, gets each layout element by id.
		/// </summary>
		public static void LoadLayout(string _file, ConcurrentDictionary<LayoutID, XmlElement> _ids)
		{
			var path = FileSystem.Resolve(_file);
			if (!File.Exists(path))
				return;
			var document = new XmlDocument();
			document.Load(path);
			foreach (var layout in document.DocumentElement.ChildNodes.OfType<XmlElement>().Where(_e => _e.Name == "layout"))
			{
				var name = layout.GetAttribute("layout_name");
				s_layouts[name] = layout;
				if (_ids != null)
					_ids[new LayoutID(name)] = layout;
			}
		}

		public static void LoadLayoutFolder(string _folder)
		{
			var path = FileSystem.Resolve(_folder);
			if (!Directory.Exists(path))
				return;
			foreach (var file in Directory.GetFiles(path, "*.xml").OrderBy(_f => _f))
				RegisterLayoutFile(file);
		}

		public static void RegisterLayoutFile(string _file) => LoadLayout(_file, null);

		internal static XmlElement Find(string _name) => _name != null && s_layouts.TryGetValue(_name, out var layout) ? layout : null;

		internal static void Clear() => s_layouts.Clear();
	}
}

namespace EvdaRenStudio.Core.Managers
{
	public class WindowManager
	{
		private int m_nextCursor;

		public List<Window> Windows { get; } = new List<Window>();
		public Window Focused { get; private set; }
		public Dictionary<string, float> ProgressBars { get; } = new Dictionary<string, float>();
		public Dictionary<int, string> Cursors { get; } = new Dictionary<int, string>();

		/// <summary>
		/// Builds fresh gadgets from a registered layout; null when no layout has that name.
		/// </summary>
		public IList<IGadget> CreateLayout(string _name)
		{
			var layout = LayoutManager.Find(_name);
			if (layout == null)
				return null;
			return layout.ChildNodes.OfType<XmlElement>().Select(CreateGadget).ToList();
		}

		public IGadget CreateGadget(XmlElement _element)
		{
			if (_element == null)
				return null;
			var type = GadgetType(_element.Name) ?? throw new InvalidOperationException("No gadget class " + _element.Name);
			var gadget = (GUIBase)Activator.CreateInstance(type);
			foreach (XmlAttribute attribute in _element.Attributes)
			{
				if (attribute.Name == "id")
				{
					gadget.LayoutID = new LayoutID(attribute.Value);
					continue;
				}
				var property = type.GetProperty(attribute.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
				if (property != null && property.CanWrite)
					property.SetValue(gadget, GUIBase.FromText(property.PropertyType, attribute.Value));
			}
			var children = _element.ChildNodes.OfType<XmlElement>().ToList();
			if (children.Count > 0)
			{
				// Children from the layout take the place of any a new gadget makes for itself.
				foreach (var child in gadget.ChildGadgets.ToList())
					child.RemoveFromParent();
				foreach (var child in children)
					gadget.AddChildGadget((GUIBase)CreateGadget(child));
			}
			return gadget;
		}

		private static readonly Dictionary<string, Type> s_gadgetTypes = new Dictionary<string, Type>();

		/// <summary>
		/// The gadget class of that name in the loaded assemblies; a class once found is kept.
		/// </summary>
		private static Type GadgetType(string _name)
		{
			if (s_gadgetTypes.TryGetValue(_name, out var known))
				return known;
			var type = AppDomain.CurrentDomain.GetAssemblies()
				.SelectMany(_a => { try { return _a.GetTypes(); } catch (ReflectionTypeLoadException) { return Array.Empty<Type>(); } })
				.FirstOrDefault(_t => _t.Name == _name && typeof(GUIBase).IsAssignableFrom(_t) && !_t.IsAbstract);
			if (type != null)
				s_gadgetTypes[_name] = type;
			return type;
		}

		public DesktopTab OpenLocalisedDesktopTab(string _title)
		{
			var tab = new DesktopTab { LocaliseTitle = _title };
			AddWindow(tab);
			return tab;
		}

		public void AddWindow(Window _window)
		{
			if (!Windows.Contains(_window))
				Windows.Add(_window);
		}

		public void SetFocus(Window _window, bool _focus = true, bool _modal = false) => Focused = _window;

		public void SetOwner(Window _window)
		{
		}

		public void UpdateProgressBar(string _id, float _value, bool _show) => ProgressBars[_id] = _value;

		public void CompleteProgressBar(string _id) => ProgressBars.Remove(_id);

		public int AddCursor(string _cursor)
		{
			Cursors[++m_nextCursor] = _cursor;
			return m_nextCursor;
		}

		public void RemoveCursor(int _id) => Cursors.Remove(_id);

		/// <summary>
		/// One render pass: every gadget on screen gets OnPostRender.
		/// </summary>
		public void Render()
		{
			foreach (var window in Windows.ToList())
				Render(window);
		}

		private static void Render(GUIBase _gadget)
		{
			if (_gadget.Destroyed)
				return;
			_gadget.OnPostRender.Throw(TimeSpan.FromMilliseconds(16), _gadget.GetArea());
			foreach (var child in _gadget.ChildGadgets.Concat(_gadget.Gadgets).ToList())
				Render(child);
			_gadget.RequireRender = false;
		}
	}
}
