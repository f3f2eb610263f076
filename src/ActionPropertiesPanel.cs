/*
 * Builds the property editors for one selected action and for the section it belongs to, and keeps
 * them in sync with the model. The constructor nests a stack inside the window's action properties
 * panel. SetSection inserts a section stack at the top of that stack, and Select appends an action
 * stack after it; each overload of AddProperties fills its stack through PropertyGadgetFactory.
 * The input gadgets handed back through out parameters are kept in fields, so the PropertyChanged
 * handlers can push model changes into them. Deselect removes both stacks and unsubscribes both
 * handlers.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using DnDMaker.DnD;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;

namespace DnDMaker
{
	/// <summary>
	/// Shows the editable properties of the selected action and of its section.
	/// </summary>
	internal class ActionPropertiesPanel
	{
		#region Fields

		private readonly DnDMakerModule m_module;
		/// <summary>
		/// After construction this holds the inner stack rather than the window panel, so both
		/// sub-stacks become children of that stack.
		/// </summary>
		private readonly GUIBase m_panel;
		/// <summary>
		/// Holds the action's rows; it is destroyed and replaced whenever a different action is
		/// selected.
		/// </summary>
		private StackPanel m_currentStackPanel;
		/// <summary>
		/// Holds the section's rows; it is only ever added at index 0, so it stays above the action
		/// stack.
		/// </summary>
		private StackPanel m_sectionPanel;
		/// <summary>
		/// The action and the section whose PropertyChanged events this panel is subscribed to;
		/// both are null when nothing is selected.
		/// </summary>
		private DnDAction m_action;
		private DnDSection m_section;

		/// <summary>
		/// Input gadgets returned by PropertyGadgetFactory; each is rebound when its stack is
		/// rebuilt, and the matching PropertyChanged handler writes into it.
		/// </summary>
		private IInputGadget m_sectionDisplayName;

		private IInputGadget m_version;

		private IInputGadget m_displayName;

		private IInputGadget m_actionName;

		private IInputGadget m_inputItems;

		private IInputGadget m_icon;

		private IInputGadget m_description;

		private IInputGadget m_hasLayout;

		private IInputGadget m_actionType;

		private IInputGadget m_category;
		private IInputGadget m_story;
		private IInputGadget m_showStory;
		private IInputGadget m_tags;
		private IInputGadget m_actionProperties;

		#endregion

		#region Constructor

		public ActionPropertiesPanel(DnDMakerModule _module, Window _window)
		{
			m_module = _module;

			// The named panel only serves as the anchor; the stack created below takes its place
			// in m_panel.
			m_panel = _window.FindGadget("panel_action_properties", true);

			var stack = new StackPanel();
			stack.StyleName = "dndmaker_stack_panel";
			m_panel.AddChildGadget(stack, -1);

			m_panel = stack;
		}

		#endregion

		#region Set Data

		/// <summary>
		/// Sets which section we are going to work with.
		/// </summary>
		/// <param name="_section"></param>
		public void SetSection(DnDSection _section)
		{
			// Selecting the current section again returns early, so its gadgets and its
			// subscription stay as they are.
			if ( (m_section == _section) || (m_panel == null) )
				return;
			
			// Unsubscribing first stops the old section from writing into m_sectionDisplayName
			// once that field points at the new section's gadget.
			if (m_section != null)
			{
				m_section.PropertyChanged -= SectionPropertyChanged;
			}
			if ( m_sectionPanel != null )
			{
				m_sectionPanel.RemoveFromParent();
				m_sectionPanel.Destroy();
			}
			
			m_sectionPanel = new StackPanel();
			m_sectionPanel.StyleName = "dndmaker_stack_panel";
			// Index 0 puts the section rows ahead of the action stack, whichever of the two was
			// created first.
			m_panel.AddChildGadget(m_sectionPanel, 0);
			
			// AddProperties fills m_sectionPanel, so the panel must exist before this call;
			// subscribing afterwards means the handler only ever sees a gadget that is already
			// bound.
			AddProperties(_section);
			_section.PropertyChanged += SectionPropertyChanged;
			m_section = _section;
		}
		
		public void Select(DnDAction _action)
		{                                          
			// Selecting the same action again is a no-op, so its rows are not rebuilt.
			if ((m_action == _action) || (m_panel == null))
				return;

			if (m_action != null)
			{
				m_action.PropertyChanged -= ActionPropertyChanged;
			}

			if ( m_currentStackPanel != null )
			{
				m_currentStackPanel.RemoveFromParent();
				m_currentStackPanel.Destroy();
			}

			m_currentStackPanel = new StackPanel();
			m_currentStackPanel.StyleName = "dndmaker_stack_panel";
			// Appended at the end, so the action rows follow the section stack.
			m_panel.AddChildGadget(m_currentStackPanel, -1);

			// Building before subscribing sets every gadget field before ActionPropertyChanged can
			// reach it.
			AddProperties(_action);
			_action.PropertyChanged += ActionPropertyChanged;
			m_action = _action;
		}
	
		#region Events

		/// <summary>
		/// Pushes model changes back into the matching input gadget. The keys are the property
		/// names the action raises, not the names of the gadget fields.
		/// </summary>
		private void ActionPropertyChanged(object _sender, PropertyChangedEventArgs _e)
		{
			// Reads from m_action rather than the sender; the two match because only the selected
			// action stays subscribed.
			switch (_e.PropertyName)
			{
			case "ActionName":
				m_actionName.ValueFromString(m_action.ActionName);
				break;
			case "InputItems":
				// Values that are not strings go through ToString, so the gadget can parse them
				// back with ValueFromString.
				m_inputItems.ValueFromString(m_action.InputItems.ToString());
				break;
			case "DisplayName":
				m_displayName.ValueFromString(m_action.DisplayName);
				break;
			case "Icon":
				m_icon.ValueFromString(m_action.Icon);
				break;
			case "Description":
				m_description.ValueFromString(m_action.Description);
				break;
			case "ActionType":
				m_actionType.ValueFromString(m_action.ActionType.ToString());
				break;
			case "Category":
				m_category.ValueFromString(m_action.Category.ToString());
				break;
			case "HasLayout":
				m_hasLayout.ValueFromString(m_action.HasLayout.ToString());
				break;
			case "Story":
				m_story.ValueFromString(m_action.Story);
				break;
			case "ShowStory":
				m_showStory.ValueFromString(m_action.ShowStory.ToString());
				break;
			case "ActionProperties":
				m_actionProperties.ValueFromString(m_action.ActionProperties.ToString());
				break;
			case "Version":
				// Invariant culture keeps the text the same whatever the user's locale, so the
				// gadget always receives one format.
				m_version.ValueFromString(m_action.Version.ToString(CultureInfo.InvariantCulture));
				break;
			case "Tags":
				m_tags.ValueFromString(m_action.Tags.ToString(CultureInfo.InvariantCulture));
				break;
			}

		}

		private void SectionPropertyChanged(object _sender, PropertyChangedEventArgs _e)
		{
			// The section stack has only a display name gadget, so every other property name is
			// ignored.
			if ( _e.PropertyName == "DisplayName" )
			{
				m_sectionDisplayName.ValueFromString(m_section.DisplayName);
			}
		}

		#endregion

		/// <summary>
		/// Clears both panels and drops the section and action references with their
		/// subscriptions, so selecting the same section again shows its panel anew.
		/// </summary>
		public void Deselect()
		{
			if ( m_sectionPanel != null )
			{
				m_sectionPanel.RemoveFromParent();
				m_sectionPanel.Destroy();
				m_sectionPanel = null;
			}

			if ( m_section != null )
			{
				m_section.PropertyChanged -= SectionPropertyChanged;
				m_section = null;
			}
			
			if ( m_currentStackPanel != null )
			{
				m_currentStackPanel.RemoveFromParent();
				m_currentStackPanel.Destroy();
				m_currentStackPanel = null;
			}
			
			if ( m_action != null )
			{
				m_action.PropertyChanged -= ActionPropertyChanged;
				m_action = null;
			}
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// This adds action properties such as the name, display name, description, etc
		/// </summary>
		private void AddProperties(DnDAction _action)
		{
			// A null action leaves the new stack empty.
			if (_action == null)
				return;

			// Properties are looked up by name on the action's runtime type, and the order of the
			// blocks below is the order the rows appear in the stack.
			var type = _action.GetType();

			var property = type.GetProperty("ActionName");
			// The out parameter rebinds the field that ActionPropertyChanged writes to; a null row
			// is left out of the stack.
			var gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_actionName);
			if (gadget != null)
			m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("DisplayName");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_displayName);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("Description");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_description);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("Story");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_story);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("Icon");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_icon);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("Tags");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_tags);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("ActionProperties");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_actionProperties);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("InputItems");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_inputItems);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("HasLayout");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_hasLayout);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("ActionType");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_actionType);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("Category");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_category);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);

			property = type.GetProperty("ShowStory");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_showStory);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);
			
			property = type.GetProperty("Version");
			gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _action, out m_version);
			if (gadget != null)
				m_currentStackPanel.AddChildGadget(gadget, -1);
		}

		private void AddProperties(DnDSection _section)
		{
			if (_section == null)
				return;

			var type = _section.GetType();

			// Only the display name is editable at section level.
			var property = type.GetProperty("DisplayName");
			var gadget = PropertyGadgetFactory.GetPropertyGadget(m_module, property, _section, out m_sectionDisplayName);
			if (gadget != null)
				m_sectionPanel.AddChildGadget(gadget, -1);
		}

		#endregion
	}
}
