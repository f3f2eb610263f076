/*
 * Builds one argument row from the "DnDMaker_ArgItem" layout: a caption box, a combo of installed
 * argument gadget types, relative and temp checkboxes, and a properties panel for the chosen
 * gadget. Each combo selection creates a new gadget instance, enables or disables the other
 * controls by gadget kind, and shows that gadget in the panel. Serialize copies the control state
 * into the DataMember properties, and SetGadget and AssignGadgetProperties restore a type and its
 * property values. The move and remove buttons only raise OnRequestMove and OnRemove, so
 * reordering is left to listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using EvdaRenStudio;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.DnD.Arguments;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Styles;

namespace DnDMaker.LayoutWizard
{
	[DataContract]
	class LayoutWizArgItem
	{
		/// <summary>
		/// Root gadget of the row; the implicit conversion to GUIBase returns it.
		/// </summary>
		private readonly GUIBase m_gui;
		private readonly TextBox m_argCaption;
		private readonly ComboBox m_argType;
		private readonly CheckBox m_isRelative;
		private readonly CheckBox m_isTemp;
        /// <summary>
        /// Replaced by a fresh instance on every selection change, so property values set on the
        /// previous gadget are lost.
        /// </summary>
        private IDnDArgumentGadget m_gadget;
		private readonly ArgumentPropertiesPanel m_propertiesPanel;

		[DataMember(Name = "relative")]
		public bool Serialized_CanBeRelative { get; set; }
		
		[DataMember(Name = "temp")]
		public bool Serialized_IsTemp { get; set; }

		[DataMember(Name = "caption")]
		public string Serialized_Caption { get; set; }

		[DataMember(Name = "gadget")]
		public string Serialized_Gadget { get; set; }

		/// <summary>
		/// Keyed by editable property name, matching what AssignGadgetProperties looks up.
		/// </summary>
		[DataMember(Name = "gadget_properties")]
		public Dictionary<string, object> Serialized_Properties { get; set; }

		public WeakEventStruct<RequestMove> OnRequestMove = new WeakEventStruct<RequestMove>();
		public WeakEventStruct<Remove> OnRemove = new WeakEventStruct<Remove>();

		public LayoutWizArgItem(DnDMakerModule _module)
		{
			IList<IGadget> gadgets = _module.Ide.WindowManager.CreateLayout("DnDMaker_ArgItem");
			if (gadgets == null || !gadgets.Any())
			{
				// Returning early leaves every control field null.
				return;
			}

			m_gui = gadgets[0] as GUIBase;
			if (m_gui == null)
			{
				return;
			}

			m_propertiesPanel = new ArgumentPropertiesPanel(_module, m_gui.FindGadget("prop_panel", true));
			m_argCaption = m_gui.FindGadget<TextBox>("arg_caption", true);
			m_argType = m_gui.FindGadget<ComboBox>("arg_type", true);
			m_isRelative = m_gui.FindGadget<CheckBox>("arg_isrelative", true);
			m_isTemp = m_gui.FindGadget<CheckBox>("arg_istemp", true);

			// Every selection change rebuilds m_gadget through OnGadgetChanged.
			m_argType.OnSelectionChange.DoEveryTime(OnGadgetChanged);

			foreach (var gadget in DnDManager.GetInstalledArguments())
			{
				// The Tag keeps the DndGadgetInfo that CreateGadget and SetGadget read back.
				m_argType.AddItem(new Label {LocalisationCaption = gadget.LocalisedName, Tag = gadget});
			}

			// Inside the constructor these properties still hold their defaults, a null caption
			// and false.
			m_argCaption.Text = Serialized_Caption;
			SetGadget(Serialized_Gadget);
			m_isRelative.Checked = Serialized_CanBeRelative;

			var moveUpBtn = m_gui.FindGadget<Button>("btn_moveup", true);
			if (moveUpBtn != null)
			{
				moveUpBtn.OnButtonClick.DoEveryTime(() => OnRequestMove.Throw(MoveDir.Up));	
			}

			var moveDownBtn = m_gui.FindGadget<Button>("btn_movedown", true);
			if (moveDownBtn != null)
			{
				moveDownBtn.OnButtonClick.DoEveryTime(() => OnRequestMove.Throw(MoveDir.Down));
			}

			var removeBtn = m_gui.FindGadget<Button>("btn_remove", true);
			if (removeBtn != null)
			{
				removeBtn.OnButtonClick.DoEveryTime(() =>
				{
					((GUIBase)this).RemoveFromParent();
					if (OnRemove.HasListeners)
					{
						OnRemove.Throw();
					}
				});
			}
		}

		private void OnGadgetChanged(GUIBase _selection)
		{
			m_gadget = CreateGadget();

			if (m_gadget == null)
			{
				return;
			}

			// All three controls are re-enabled first, so a disable left over from the previous
			// gadget type never carries over.
			m_argCaption.RequestDisabled = false;
			m_isRelative.RequestDisabled = false;
			m_isTemp.RequestDisabled = false;

			if (m_gadget is DnDIsRelative)
			{
				m_argCaption.RequestDisabled = true;
			}

			// For example, picking DnDIsRelative disables the caption, the relative box and the
			// temp box.
			if (m_gadget is DnDBooleanInput || 
				m_gadget is DnDResourceSelection || 
				m_gadget is DnDColorPicker ||
				m_gadget is DnDDirectionalInput ||
				m_gadget is DnDIsRelative)
			{
				m_isRelative.RequestDisabled = true;
			}
			
			if (!(m_gadget is DnDExpressionInput))
			{
				m_isTemp.RequestDisabled = true;
			}

			SetGadgetProperties(m_gadget);
		}

		public void AssignGadgetProperties(Dictionary<string, object> _serializedProperties)
		{
			// Call this only after a gadget exists, for example after SetGadget, or nothing is
			// applied.
			if (m_gadget == null)
				return;

			var editableProps = m_gadget.GetEditableProperties();
			if (editableProps == null)
				return;

			// Names not found among the editable properties are skipped, and values that fail to
			// set are ignored.
			foreach (var serializedProp in _serializedProperties)
			{
				var prop = editableProps.FirstOrDefault(_p => _p.Name == serializedProp.Key);
				if (prop == null)
					continue;

				try
				{
					prop.SetValue(m_gadget, serializedProp.Value);
				}
				catch
				{
				}
			}

			SetGadgetProperties(m_gadget);
		}

		private void SetGadgetProperties(IDnDArgumentGadget _gadget)
		{
			m_propertiesPanel.Select(_gadget);
			var propPanelGadget = m_gui.FindGadget("prop_panel", true);
			// Sizes the panel's slot in pixels to the panel's height after the gadget is selected,
			// so the row grows to fit.
			propPanelGadget.Height = new GUIAlignmentInput(m_propertiesPanel.ActualHeight, eGUIAlignmentMode.PIXEL, false);
		}

		public bool GetCanBeRelative()
		{
			// A checked but disabled box counts as false.
			return m_isRelative.Checked && !m_isRelative.RequestDisabled;
		}

		public void SetCanBeRelative(bool _yes)
		{
			if (m_isRelative != null)
			{
				m_isRelative.Checked = _yes;	
			}
		}

		public bool GetCanBeTemp()
		{
			return m_isTemp.Checked && !m_isTemp.RequestDisabled;
		}

		public void SetCanBeTemp(bool _yes)
		{
			if (m_isTemp != null)
			{
				m_isTemp.Checked = _yes;
			}
		}

		public string GetCaption()
		{
			// A disabled caption reads as empty.
			if (m_argCaption != null && !m_argCaption.RequestDisabled)
			{
				return m_argCaption.Text;	
			}

			return string.Empty;
		}

		public void SetCaption(string _caption)
		{
			if (m_argCaption != null)
			{
				m_argCaption.Text = _caption;
			}
		}

		public IDnDArgumentGadget GetGadget()
		{
			return m_gadget;
		}

		private IDnDArgumentGadget CreateGadget()
		{
			if (m_argType == null || m_argType.RequestDisabled)
			{
				return null;
			}

			// Reads only the first selected item.
			DndGadgetInfo? gadgetInfo = m_argType.SelectionListBox.GadgetSelections[0].Tag as DndGadgetInfo?;
			if (!gadgetInfo.HasValue)
			{
				return null;
			}

			// The gadget type needs a parameterless constructor.
			return (IDnDArgumentGadget)Activator.CreateInstance(gadgetInfo.Value.Type);
		}

		public void SetGadget(string _gadgetName)
		{
			// Matches on "Organization.Name", the same format Serialize writes.
			m_argType.SelectionListBox.SelectListItem(m_argType.SelectionListBox.Items.IndexOf(
				m_argType.SelectionListBox.Items.FirstOrDefault(_i => _i.Tag is DndGadgetInfo && string.Format("{0}.{1}", ((DndGadgetInfo) _i.Tag).Organization, ((DndGadgetInfo) _i.Tag).Name) == _gadgetName)), true);
		}

		public void Serialize()
		{
			// Stores the raw checked states even when a box is disabled, unlike GetCanBeRelative
			// and GetCanBeTemp.
			Serialized_CanBeRelative = m_isRelative.Checked;
			Serialized_Caption = m_argCaption.Text;
			Serialized_IsTemp = m_isTemp.Checked;
			Serialized_Properties = new Dictionary<string, object>();

			var editableProps = m_gadget.GetEditableProperties();
			if (editableProps != null)
			{
				foreach (var prop in editableProps)
				{
					Serialized_Properties[prop.Name] = prop.GetValue(m_gadget);
				}
			}

			var gadget = GetGadget();
			Serialized_Gadget = string.Format("{0}.{1}", gadget.Organization, gadget.Name);
		}

		/// <summary>
		/// Lets a row be used wherever a GUIBase is expected.
		/// </summary>
		public static implicit operator GUIBase(LayoutWizArgItem _argItem)
		{
			return _argItem.m_gui;
		}

		public enum MoveDir
		{
			Up,
			Down
		}

		public delegate void RequestMove(MoveDir _dir);
		public delegate void Remove();
	}
}
