// Stand-in for the editor host (EvdaRenStudio): the base of the GUI toolkit. Gadgets hold their
// geometry as GUIAlignmentInput and their children in a plain tree; geometry is plain
// arithmetic on pixel values and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.GUI.Layout;

namespace EvdaRenStudio.GUI
{
	public interface IGadget
	{
	}

	public enum eGUIAlignmentMode
	{
		PIXEL,
		PERCENTAGE
	}

	public enum eGUIArea
	{
		ALL
	}

	public enum eMouseButtons
	{
		None,
		Left,
		Right
	}

	[Flags]
	public enum eResizeFlags
	{
		E_NONE = 0,
		TOP = 1,
		BOTTOM = 2,
		LEFT = 4,
		RIGHT = 8,
		TOP_LEFT = TOP | LEFT,
		TOP_RIGHT = TOP | RIGHT,
		BOTTOM_LEFT = BOTTOM | LEFT,
		BOTTOM_RIGHT = BOTTOM | RIGHT
	}

	[Flags]
	public enum eWindowFlags
	{
		None = 0,
		AllowClose = 1,
		AllowMove = 2,
		AllowMaximize = 4,
		Nonfocusable = 8,
		Resizable = 16,
		windowScrollbars = 32
	}

	public enum eWindowCloseReason
	{
		USER,
		PROGRAMMATIC
	}

	/// <summary>
	/// A value in pixels or in percent of the parent; its text is "40" or "50%".
	/// </summary>
	public class GUIAlignmentInput
	{
		public float value;
		public eGUIAlignmentMode mode;
		public bool Fixed;

		public GUIAlignmentInput(float _value, eGUIAlignmentMode _mode, bool _fixed = false)
		{
			value = _value;
			mode = _mode;
			Fixed = _fixed;
		}

		public GUIAlignmentInput(GUIAlignmentInput _other) : this(_other.value, _other.mode, _other.Fixed)
		{
		}

		/// <summary>
		/// Empty text gives null; text that is no number throws FormatException.
		/// </summary>
		public static GUIAlignmentInput Parse(string _text)
		{
			if (string.IsNullOrWhiteSpace(_text))
				return null;
			_text = _text.Trim();
			var percent = _text.EndsWith("%");
			var number = float.Parse(percent ? _text.TrimEnd('%') : _text, NumberStyles.Float, CultureInfo.InvariantCulture);
			return new GUIAlignmentInput(number, percent ? eGUIAlignmentMode.PERCENTAGE : eGUIAlignmentMode.PIXEL);
		}

		public override string ToString() => value.ToString(CultureInfo.InvariantCulture) + (mode == eGUIAlignmentMode.PERCENTAGE ? "%" : "");
	}

	public class GUIStyle : IGadget
	{
		public string StyleName { get; set; }
		public GUIAlignmentInput Left { get; set; }
		public GUIAlignmentInput Top { get; set; }
		public GUIAlignmentInput Right { get; set; }
		public GUIAlignmentInput Bottom { get; set; }
		public GUIAlignmentInput Width { get; set; }
		public GUIAlignmentInput Height { get; set; }
		public GUIAlignmentInput MarginLeft { get; set; }
		public GUIAlignmentInput MarginTop { get; set; }
		public GUIAlignmentInput MarginRight { get; set; }
		public GUIAlignmentInput MarginBottom { get; set; }
		public GUIAlignmentInput MinWidth { get; set; }
		public GUIAlignmentInput MinHeight { get; set; }
		public Colour ContentColour { get; set; }
	}

	/// <summary>
	/// Converts a position given in a gadget's parent into the gadget's own space.
	/// </summary>
	public class GadgetLayout
	{
		private readonly GUIBase m_owner;

		public GadgetLayout(GUIBase _owner)
		{
			m_owner = _owner;
		}

		public void ConvertRelativePositionToChildSpace(float _x, float _y, out float _childX, out float _childY)
		{
			_childX = _x - (m_owner.Left?.value ?? 0);
			_childY = _y - (m_owner.Top?.value ?? 0);
		}

		public void ConvertRelativePositionToGadgetOrigin(float _x, float _y, out float _originX, out float _originY)
		{
			ConvertRelativePositionToChildSpace(_x, _y, out _originX, out _originY);
		}
	}

	public static class GUILayout
	{
		/// <summary>
		/// Widens _bounds (min x, min y, max x, max y) by each gadget's area in its parent.
		/// </summary>
		public static void CalculateBounds(List<GUIBase> _gadgets, eGUIArea _area, float[] _bounds)
		{
			foreach (var gadget in _gadgets)
			{
				var area = gadget.GetArea();
				_bounds[0] = Math.Min(_bounds[0], area.left);
				_bounds[1] = Math.Min(_bounds[1], area.top);
				_bounds[2] = Math.Max(_bounds[2], area.right);
				_bounds[3] = Math.Max(_bounds[3], area.bottom);
			}
		}
	}

	public class GUIBase : GUIStyle
	{
		private static readonly string[] s_unsaved = { "RequireRender", "HandleMouseEvents", "RequestDisabled" };
		private readonly List<GUIBase> m_children = new List<GUIBase>();

		public LayoutID LayoutID { get; set; }
		public object Tag { get; set; }
		public GUIBase parent { get; private set; }
		public bool Destroyed { get; private set; }
		public bool RequireRender { get; set; }
		public bool RequestDisabled { get; set; }
		public bool HandleMouseEvents { get; set; } = true;

		public IList<GUIBase> ChildGadgets => m_children;

		/// <summary>
		/// Gadgets held apart from the children, such as a grid's cells; none by default.
		/// </summary>
		public virtual IList<GUIBase> Gadgets => Array.Empty<GUIBase>();

		public GadgetLayout Layout => new GadgetLayout(this);

		public WeakEventStruct<Action<GUIBase>> OnDestroyed = new WeakEventStruct<Action<GUIBase>>();
		public WeakEventStruct<Action<TimeSpan, rect>> OnPostRender = new WeakEventStruct<Action<TimeSpan, rect>>();
		public WeakEventStruct<Action<float, float, eMouseButtons>> OnMouseDown = new WeakEventStruct<Action<float, float, eMouseButtons>>();
		public WeakEventStruct<Action<float, float, eMouseButtons>> OnMouseUp = new WeakEventStruct<Action<float, float, eMouseButtons>>();
		public WeakEventStruct<Action<float, float, eMouseButtons>> OnMouseOver = new WeakEventStruct<Action<float, float, eMouseButtons>>();
		public WeakEventStruct<Action<float, float, eMouseButtons>> OnMouseLeftDoubleClick = new WeakEventStruct<Action<float, float, eMouseButtons>>();
		public WeakEventStruct<Func<List<GUIBase>, float, float, bool>> OnWillAcceptDragGadget = new WeakEventStruct<Func<List<GUIBase>, float, float, bool>>();
		public WeakEventStruct<Action<List<GUIBase>, float, float>> OnGadgetDropped = new WeakEventStruct<Action<List<GUIBase>, float, float>>();
		public WeakEventStruct<Func<List<GUIBase>, float, float, GUIBase>> OnPreviewDropTarget = new WeakEventStruct<Func<List<GUIBase>, float, float, GUIBase>>();

		private const float DEFAULT_WIDTH = 100;
		private const float DEFAULT_HEIGHT = 24;

		/// <summary>
		/// A gadget has one parent: adding it elsewhere first takes it from the old one.
		/// </summary>
		public virtual void AddChildGadget(GUIBase _gadget, int _index = -1)
		{
			_gadget.parent?.m_children.Remove(_gadget);
			_gadget.parent = this;
			if (_index < 0 || _index > m_children.Count)
				m_children.Add(_gadget);
			else
				m_children.Insert(_index, _gadget);
		}

		public void AddChildGadget(GUIBase _gadget, bool _fill) => AddChildGadget(_gadget);

		public void RemoveFromParent()
		{
			parent?.m_children.Remove(this);
			parent = null;
		}

		public virtual void Destroy()
		{
			if (Destroyed)
				return;
			Destroyed = true;
			foreach (var child in m_children.ToList())
				child.Destroy();
			OnDestroyed.Throw(this);
		}

		/// <summary>
		/// Depth first through children and held gadgets, by id.
		/// </summary>
		public GUIBase FindGadget(string _id, bool _recursive = true) => FindGadget<GUIBase>(_id, _recursive);

		public T FindGadget<T>(string _id, bool _recursive = true) where T : GUIBase
		{
			foreach (var child in m_children.Concat(Gadgets))
			{
				if (child.LayoutID != null && child.LayoutID.Name == _id && child is T found)
					return found;
				if (!_recursive)
					continue;
				var nested = child.FindGadget<T>(_id, true);
				if (nested != null)
					return nested;
			}
			return null;
		}

		/// <summary>
		/// The gadget and everything in it, children and held gadgets, depth first.
		/// </summary>
		public static IEnumerable<GUIBase> Tree(GUIBase _gadget)
		{
			yield return _gadget;
			foreach (var child in _gadget.ChildGadgets.Concat(_gadget.Gadgets).ToList())
				foreach (var nested in Tree(child))
					yield return nested;
		}

		public void DirtyLayout() => RequireRender = true;

		public void UpdateLayout(bool _force)
		{
		}

		/// <summary>
		/// The gadget's area in its parent's space: stacked under the sibling before it in a stack
		/// panel, else at Left and Top. Sizes in percent are of the parent's size.
		/// </summary>
		public rect GetArea()
		{
			var w = Size(Width, DEFAULT_WIDTH, _p => _p.GetArea().w);
			var h = Size(Height, DEFAULT_HEIGHT, _p => _p.GetArea().h);
			var x = (MarginLeft?.value ?? 0) + (Left?.value ?? 0);
			var y = (MarginTop?.value ?? 0) + (Top?.value ?? 0);
			if (parent is GUI.Gadgets.StackPanel stack)
			{
				y = MarginTop?.value ?? 0;
				var previous = stack.ChildGadgets.TakeWhile(_s => _s != this).LastOrDefault();
				if (previous != null)
					y += previous.GetArea().bottom + (previous.MarginBottom?.value ?? 0);
			}
			return new rect(x, y, x + w, y + h);
		}

		private float Size(GUIAlignmentInput _size, float _default, Func<GUIBase, float> _parentSize)
		{
			if (_size == null)
				return _default;
			if (_size.mode == eGUIAlignmentMode.PERCENTAGE)
				return parent == null ? 0 : _parentSize(parent) * _size.value / 100;
			return _size.value;
		}

		/// <summary>
		/// Text shown for this gadget when the host prints the screen; null shows none.
		/// </summary>
		public virtual string Describe() => null;

		/// <summary>
		/// The host's user types _text into this gadget.
		/// </summary>
		public virtual void UserInput(string _text)
		{
			throw new InvalidOperationException(GetType().Name + " takes no typed input");
		}

		/// <summary>
		/// Writes this gadget under _parent: an element named by its class, its id, each plain
		/// settable property that differs from a new gadget's, then its children.
		/// </summary>
		public void Save(XmlElement _parent, XmlDocument _document)
		{
			var element = _document.CreateElement(GetType().Name);
			if (LayoutID != null)
				element.SetAttribute("id", LayoutID.Name);
			var fresh = Activator.CreateInstance(GetType());
			foreach (var property in PlainProperties(GetType()))
			{
				var text = ToText(property.GetValue(this));
				if (text != null && text != ToText(property.GetValue(fresh)))
					element.SetAttribute(property.Name, text);
			}
			_parent.AppendChild(element);
			foreach (var child in m_children)
				child.Save(element, _document);
		}

		internal static IEnumerable<PropertyInfo> PlainProperties(Type _type)
		{
			return _type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Where(_p => _p.CanRead && _p.CanWrite && _p.SetMethod.IsPublic && _p.GetIndexParameters().Length == 0)
				.Where(_p => IsPlain(_p.PropertyType) && !s_unsaved.Contains(_p.Name));
		}

		private static bool IsPlain(Type _type)
		{
			return _type.IsPrimitive || _type.IsEnum || _type == typeof(string) || _type == typeof(GUIAlignmentInput) || _type == typeof(Colour);
		}

		private static string ToText(object _value) => _value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : _value?.ToString();

		/// <summary>
		/// Converts the text of a layout attribute to a property's type.
		/// </summary>
		public static object FromText(Type _type, string _text)
		{
			if (_type == typeof(GUIAlignmentInput))
				return GUIAlignmentInput.Parse(_text);
			if (_type == typeof(Colour))
				return new Colour(_text);
			if (_type.IsEnum)
				return Enum.Parse(_type, _text);
			return Convert.ChangeType(_text, _type, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// A window; Close raises OnCloseBegin, then destroys it, which takes it off the screen.
	/// </summary>
	public class Window : GUIBase
	{
		public eWindowFlags Flags { get; set; }
		public string Title { get; set; }
		public string LocaliseTitle { get; set; }
		public GUIBase WindowTitleBar { get; } = new GUIBase { Height = new GUIAlignmentInput(24, eGUIAlignmentMode.PIXEL) };

		public WeakEventStruct<Action> OnCloseBegin = new WeakEventStruct<Action>();

		public Window()
		{
		}

		public Window(eWindowFlags _flags)
		{
			Flags = _flags;
		}

		public void Close(eWindowCloseReason _reason = eWindowCloseReason.USER)
		{
			if (Destroyed)
				return;
			OnCloseBegin.Throw();
			Destroy();
		}

		public override void Destroy()
		{
			base.Destroy();
			IDE.WindowManager.Windows.Remove(this);
		}

		public override string Describe() => Title ?? (LocaliseTitle == null ? null : Language.GetString(LocaliseTitle));
	}
}
