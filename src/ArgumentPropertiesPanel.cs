/*
 * Lists an editor row for each editable property of a selected argument gadget, built through
 * PropertyGadgetFactory into a fresh stack on each Select. While adding rows it sums their pixel
 * heights and margins into ActualHeight, which Deselect resets to zero. The two constructors
 * differ only in whether the host panel is looked up in the window or passed in.
 */
using System;
using DnDMaker.Annotations;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.DnD;

namespace DnDMaker
{
	/// <summary>
	/// This holds all settings for the currently selected argument.
	/// </summary>
	internal class ArgumentPropertiesPanel
	{

		/// <summary>
		/// The actual height built up by this panel.
		/// The panel may have a min height or may be set in
		/// the layout file, in which case this gets you what is actually happening.
		///  </summary>
		public float ActualHeight { get; private set; }
		
		#region Fields

		private readonly DnDMakerModule m_module;
		private readonly GUIBase m_panel;
		private StackPanel m_currentStackPanel;

		private int m_activeGadgetHash;

		#endregion


		#region Construction

		public ArgumentPropertiesPanel(DnDMakerModule _module, Window _window)
		{
			m_module = _module;

			m_panel = _window.FindGadget("stack_properties", true);
		}

		public ArgumentPropertiesPanel(DnDMakerModule _module, [NotNull] GUIBase _panel)
		{
			if (_panel == null)
			{
				throw new ArgumentNullException("_panel");
			}
			m_module = _module;
			m_panel = _panel;
		}
		
		#endregion

		#region Public Methods

		public void Select(IDnDGadgetBase _gadgetInfo)
		{
			// Clearing first resets ActualHeight, so it counts only the rows of the gadget being
			// shown.
			Deselect();

			if ((_gadgetInfo == null) || (m_activeGadgetHash == _gadgetInfo.GetHashCode()) || (m_panel == null))
				return;

			if ( m_currentStackPanel != null )
			{
				m_currentStackPanel.RemoveFromParent();
				m_currentStackPanel.Destroy();
			}

			m_currentStackPanel = new StackPanel();
			m_currentStackPanel.StyleName = "dndmaker_stack_panel";
			m_panel.AddChildGadget(m_currentStackPanel, -1);
			IterateProperties(_gadgetInfo);
			m_activeGadgetHash = _gadgetInfo.GetHashCode();
		}

		public void Deselect()
		{
			ActualHeight = 0;
			if (m_currentStackPanel == null)
				return;

			m_currentStackPanel.RemoveFromParent();
			m_currentStackPanel.Destroy();
			m_currentStackPanel = null;
			m_activeGadgetHash = -1;
		}

		#endregion

		#region Private Methods

		private void IterateProperties(IDnDGadgetBase _gadget)
		{
			var properties = _gadget.GetEditableProperties();
			if (properties == null)
				return;

			foreach (var item in properties)
			{
				IInputGadget gadget;

				// Properties for which the factory returns no gadget are skipped and add no
				// height.
				var guiGadget = PropertyGadgetFactory.GetPropertyGadget(m_module, item, _gadget, out gadget);

				if (guiGadget != null)
				{
					// Only pixel sizes can be summed; other alignment modes add nothing. A row 20
					// pixels high with margins of 2 and 3 adds 25, so two such rows give 50.
					if (guiGadget.Height != null && guiGadget.Height.mode == eGUIAlignmentMode.PIXEL)
					{
						ActualHeight += guiGadget.Height.value;
					}
					
					if (guiGadget.MarginTop != null && guiGadget.MarginTop.mode == eGUIAlignmentMode.PIXEL)
					{
						ActualHeight += guiGadget.MarginTop.value;
					}
					if (guiGadget.MarginBottom != null && guiGadget.MarginBottom.mode == eGUIAlignmentMode.PIXEL)
					{
						ActualHeight += guiGadget.MarginBottom.value;
					}
					
					m_currentStackPanel.AddChildGadget(guiGadget, -1);
				}
			}
		}

		#endregion
	}
}
