using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using Core.CoreOS.FileAPI;
using DnDMaker.DnD;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.DnD.Arguments;
using EvdaRenStudio.DnD.Gadgets;
using EvdaRenStudio.FileAPI;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;

namespace DnDMaker.LayoutWizard
{
	/// <summary>
	/// Builds an action's layout from rows of arguments, one LayoutWizArgItem each, and keeps the
	/// rows of each action in the library's wizard folder so that its layout can be built again.
	/// </summary>
	class LayoutWizard
	{
		#region Fields

		private const float MIN_LAYOUT_SIZE = 10;

		private readonly DnDMakerModule m_module;
		private readonly List<LayoutWizArgItem> m_items = new List<LayoutWizArgItem>();
		private Window m_window;
		private GUIBase m_rows;
		private Action<IDnDGadgetBase> m_onLayout;
		private DnDAction m_action;

		#endregion

		#region Construction

		public LayoutWizard(DnDMakerModule _module)
		{
			m_module = _module;
		}

		#endregion

		#region Public Methods

		public bool IsOpen
		{
			get { return m_window != null && !m_window.Destroyed; }
		}

		public void Focus()
		{
			m_module.Ide.WindowManager.SetFocus(m_window, true, false);
		}

		/// <summary>
		/// Shows the wizard with the rows stored for _action; Generate hands the built layout to
		/// _onLayout.
		/// </summary>
		public void Open(Action<IDnDGadgetBase> _onLayout, DnDAction _action)
		{
			var gadgets = m_module.Ide.WindowManager.CreateLayout("DnDMaker_LayoutWizard");
			if (gadgets == null || gadgets.Count == 0)
				return;
			m_window = gadgets[0] as Window;
			if (m_window == null)
				return;

			m_onLayout = _onLayout;
			m_action = _action;
			m_rows = m_window.FindGadget("stack_args", true);
			m_items.Clear();
			m_window.FindGadget<Button>("btn_addarg", true).OnButtonClick.DoEveryTime(() => ShowItem(new LayoutWizArgItem(m_module)));
			m_window.FindGadget<Button>("btn_generate", true).OnButtonClick.DoEveryTime(Generate);

			if (_action != null)
			{
				foreach (var item in LoadItems(_action))
				{
					ShowItem(item);
				}
			}

			m_module.Ide.WindowManager.AddWindow(m_window);
			m_module.Ide.WindowManager.SetFocus(m_window, true, false);
		}

		public void Close()
		{
			if (IsOpen)
				m_window.Close();
			m_window = null;
		}

		/// <summary>
		/// Each action that may regenerate its layout and has stored rows gets its layout built
		/// from them; actions without rows are skipped.
		/// </summary>
		public void RegenerateLayouts(IEnumerable<DnDAction> _actions, Action<DnDAction, IDnDGadgetBase> _onLayout)
		{
			// A snapshot, because the callback may change the collection it came from.
			foreach (var action in _actions.ToList())
			{
				if (!action.CanRegenerateLayout)
					continue;
				var items = LoadItems(action);
				if (items.Count == 0)
					continue;
				_onLayout(action, BuildLayout(items));
			}
		}

		#endregion

		#region Private Methods

		private void ShowItem(LayoutWizArgItem _item)
		{
			m_items.Add(_item);
			m_rows.AddChildGadget(_item, -1);
			_item.OnRequestMove.DoEveryTime(_dir => MoveItem(_item, _dir));
			_item.OnRemove.DoEveryTime(() => m_items.Remove(_item));
		}

		/// <summary>
		/// Moves the row one place up or down; the first row goes no higher, the last no lower.
		/// </summary>
		private void MoveItem(LayoutWizArgItem _item, LayoutWizArgItem.MoveDir _dir)
		{
			var index = m_items.IndexOf(_item) + (_dir == LayoutWizArgItem.MoveDir.Up ? -1 : 1);
			if (index < 0 || index >= m_items.Count)
				return;
			m_items.Remove(_item);
			m_items.Insert(index, _item);
			m_rows.AddChildGadget(_item, index);
		}

		/// <summary>
		/// Rows without a chosen gadget are left out. The rows are stored for the action before
		/// its layout is handed on.
		/// </summary>
		private void Generate()
		{
			if (m_action == null)
			{
				m_module.ShowPopUp("GMLVisualMaker_NotEditingAction");
				return;
			}
			var items = m_items.Where(_i => _i.GetGadget() != null).ToList();
			SaveItems(m_action, items);
			m_onLayout(BuildLayout(items));
		}

		/// <summary>
		/// One stack panel holding, for each row in order, its caption as a label, a copy of its
		/// argument gadget, and a relative check after it where the row can be relative. The
		/// panel is sized to what it holds.
		/// </summary>
		private IDnDGadgetBase BuildLayout(IEnumerable<LayoutWizArgItem> _items)
		{
			var layout = new DnDStackPanel();
			foreach (var item in _items)
			{
				if (!string.IsNullOrEmpty(item.GetCaption()))
				{
					layout.AddChildGadget(new DnDLabel { Caption = item.GetCaption() });
				}

				var source = item.GetGadget();
				var gadget = (IDnDArgumentGadget)Activator.CreateInstance(source.GetType());
				foreach (var property in source.GetEditableProperties() ?? Enumerable.Empty<PropertyInfo>())
				{
					property.SetValue(gadget, property.GetValue(source));
				}
				var expression = gadget as DnDExpressionInput;
				if (expression != null)
				{
					expression.IsTemp = item.GetCanBeTemp();
				}
				layout.AddChildGadget((GUIBase)gadget);

				if (item.GetCanBeRelative())
				{
					layout.AddChildGadget(new DnDIsRelative { TagName = "relative" });
				}
			}

			float[] bounds = { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
			GUILayout.CalculateBounds(layout.ChildGadgets.ToList(), eGUIArea.ALL, bounds);
			layout.Width = new GUIAlignmentInput(Math.Max(bounds[2], MIN_LAYOUT_SIZE), eGUIAlignmentMode.PIXEL);
			layout.Height = new GUIAlignmentInput(Math.Max(bounds[3], MIN_LAYOUT_SIZE), eGUIAlignmentMode.PIXEL);
			return layout;
		}

		private static string WizardFile(DnDAction _action)
		{
			return EvdaRenPath.Combine("${dndmaker_current_wizard_directory}", _action.ActionName + ".json");
		}

		private void SaveItems(DnDAction _action, List<LayoutWizArgItem> _items)
		{
			foreach (var item in _items)
			{
				item.Serialize();
			}
			using (var stream = new MemoryStream())
			{
				new DataContractJsonSerializer(typeof(List<LayoutWizArgItem>)).WriteObject(stream, _items);
				FileSystem.WriteText(WizardFile(_action), Encoding.UTF8.GetString(stream.ToArray()), null,
									 (_error, _message, _data) => m_module.ShowPopUp("GMLVisualMaker_SaveError"), eFileMode.Text);
			}
		}

		/// <summary>
		/// New rows showing what was stored for the action; none when nothing was.
		/// </summary>
		private List<LayoutWizArgItem> LoadItems(DnDAction _action)
		{
			var items = new List<LayoutWizArgItem>();
			var path = FileSystem.PlatformSafePath(MacroExpansion.Expand(WizardFile(_action)));
			if (!File.Exists(path))
				return items;

			List<LayoutWizArgItem> stored;
			using (var stream = File.OpenRead(path))
			{
				stored = (List<LayoutWizArgItem>)new DataContractJsonSerializer(typeof(List<LayoutWizArgItem>)).ReadObject(stream);
			}
			foreach (var data in stored)
			{
				var item = new LayoutWizArgItem(m_module);
				item.SetGadget(data.Serialized_Gadget);
				item.SetCaption(data.Serialized_Caption);
				item.SetCanBeRelative(data.Serialized_CanBeRelative);
				item.SetCanBeTemp(data.Serialized_IsTemp);
				if (data.Serialized_Properties != null)
					item.AssignGadgetProperties(data.Serialized_Properties);
				items.Add(item);
			}
			return items;
		}

		#endregion
	}
}
