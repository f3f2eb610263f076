/*
 * Shows editors for the position, margins and size of a selected layout gadget in the window's
 * layout stack. Select rebuilds the stack only when the gadget's hash code differs from the one
 * last shown. Update forces a rebuild of the remembered gadget by resetting that hash. Each row
 * comes from a layout resource that holds a name label and an input gadget chosen from
 * PropertyGadgetFactory's type map. Edits are parsed and written back to the gadget's property by
 * reflection.
 */
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;

namespace DnDMaker
{
	/// <summary>
	/// Gets stuff to position a layout item.
	/// </summary>
	internal class ArgumentLayoutPanel
	{
		#region Fields

		private readonly DnDMakerModule m_module;
		private readonly GUIBase m_panel;
		private StackPanel m_currentStackPanel;

		/// <summary>
		/// Hash of the gadget currently shown; Deselect and Update set it to -1 so the next Select
		/// rebuilds.
		/// </summary>
		private int m_activeGadgetHash = 0;
		/// <summary>
		/// Kept across Deselect, so Update can rebuild the last gadget shown.
		/// </summary>
		private IDnDGadgetBase m_selectedGadget;

		#endregion

		#region Construction

		public ArgumentLayoutPanel(DnDMakerModule _module, Window _window)
		{
			m_module = _module;
			m_panel = _window.FindGadget("stack_layout", true);
		}

		#endregion

		#region Methods

		public void Select(IDnDGadgetBase _gadgetInfo)
		{
			// The check compares GetHashCode values, so any gadget with the same hash as the one
			// shown counts as already selected.
			if ((_gadgetInfo == null) || (m_activeGadgetHash == _gadgetInfo.GetHashCode()) || (m_panel == null))
				return;

			if (m_currentStackPanel != null)
			{
				m_currentStackPanel.RemoveFromParent();
				m_currentStackPanel.Destroy();
			}

			m_currentStackPanel = new StackPanel();
			m_currentStackPanel.StyleName = "dndmaker_stack_panel";
			m_panel.AddChildGadget(m_currentStackPanel, -1);
			AddProperties(_gadgetInfo);
			m_activeGadgetHash = _gadgetInfo.GetHashCode();
			m_selectedGadget = _gadgetInfo;
		}

		public void Update()
		{
			// Resetting the hash gets Select past its repeat check; if no gadget was ever
			// selected, Select returns at its null check.
			m_activeGadgetHash = -1;
			Select(m_selectedGadget);
		}
		
		public void Deselect()
		{
			if (m_currentStackPanel == null)
				return;

			m_currentStackPanel.RemoveFromParent();
			m_currentStackPanel.Destroy();
			m_currentStackPanel = null;
			m_activeGadgetHash = -1;
		}

		private void AddProperties(IDnDGadgetBase _gadget)
		{
			// Gadgets with no editable properties get no layout rows, though the empty stack has
			// already been added.
			if (_gadget.GetEditableProperties() == null)
				return;

			var type = _gadget.GetType();

			// These ten rows are requested in this fixed order, whatever GetEditableProperties
			// returned.
			AddPropertyGadget(type.GetProperty("Left"), _gadget);
			AddPropertyGadget(type.GetProperty("Top"), _gadget);
			AddPropertyGadget(type.GetProperty("Right"), _gadget);
			AddPropertyGadget(type.GetProperty("Bottom"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginLeft"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginTop"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginRight"), _gadget);
			AddPropertyGadget(type.GetProperty("MarginBottom"), _gadget);
			AddPropertyGadget(type.GetProperty("Width"), _gadget);
			AddPropertyGadget(type.GetProperty("Height"), _gadget);
		}

		private void AddPropertyGadget(System.Reflection.PropertyInfo _propInfo, object _object)
		{
			// So we need a string field which looks like this
			// (Property Name)                      (Input)
			var resource = m_module.Ide.WindowManager.CreateLayout("DnDMaker_LayoutItem");
			// The first element of the resource is the row container holding the panel_name and
			// panel_property slots.
			var container = resource[0] as GUIBase;

			PropertyGadgetFactory.TypeInputInfo typeInfo;
			// The lookup is by exact property type; a type with no entry gets no row, and the
			// container, never attached, is destroyed.
			if (!PropertyGadgetFactory.PropertyTypeMap.TryGetValue(_propInfo.PropertyType, out typeInfo))
			{
				Log.WriteLine(eLog.error, "We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				StudioConsole.WriteLine("We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				// destroy unused resource
				container.Destroy();
				return;
			}

			PropertyGadgetFactory.InputGadgetInfo inputGadget;
			// A gadget registered for this property name overrides the default for its type.
			if (!typeInfo.PropertyGadgets.TryGetValue(_propInfo.Name, out inputGadget))
			{
				inputGadget = typeInfo.DefaultGadget;
			}

			var gadget = inputGadget.GadgetConstructor();
			var guiGadget = gadget as GUIBase;
			// An input that is not a GUI gadget cannot be placed in the row, so the row is dropped
			// the same way.
			if (guiGadget == null)
			{
				Log.WriteLine(eLog.error, "We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				StudioConsole.WriteLine("We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
				// destroy unused resource
				container.Destroy();
				return;
			}

			var label = new Label(_propInfo.Name);
			label.StyleName = "property_name";

			// Add the property.
			// Add the gadget holder.
			container.FindGadget("panel_name", true).AddChildGadget(label, -1);
			container.FindGadget("panel_property", true).AddChildGadget(guiGadget, -1);
			m_currentStackPanel.AddChildGadget(container, -1);

			// Every edit goes through GUIAlignmentInput.Parse before being set. The initial value
			// shown turns a null property value into an empty string.
			gadget.OnValueChanged.DoEveryTime((value) => { _propInfo.SetValue(_object, GUIAlignmentInput.Parse(value)); });

			// Update with the value from the object
			gadget.ValueFromString((_propInfo.GetValue(_object) ?? string.Empty).ToString());
		}

		#endregion
	}
}
