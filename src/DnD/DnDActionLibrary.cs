using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DnDMaker.Annotations;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD.Definitions;
using EvdaRenStudio.FileAPI;

namespace DnDMaker.DnD
{
	/// <summary>
	/// Editable, change-notifying model of one action, converted to and from DnDActionDefinition.
	/// </summary>
	public class DnDAction : INotifyPropertyChanged
	{
		/// <summary>
		/// Which actions may not automatically regenerate their layout when modified
		/// </summary>
		private static string[] regenerateBlacklist = new string[]
		{
			"Execute_Code"
		};

		#region Variables ************************************************

		private string m_actionName;
		private string m_icon;
		private string m_description;
		private string m_layoutName;
		private string m_inputItems;
		private string m_displayName;
		private string m_code;
		private string m_tags;

		#endregion

		#region Properties ***********************************************

		/// <summary>
		/// Compares the exact action name against the blacklist with case-sensitive string
		/// equality.
		/// </summary>
		public bool CanRegenerateLayout => !regenerateBlacklist.Contains(m_actionName);

		/// <summary>
		/// Gets or sets the name of the action
		/// </summary>
		public string ActionName
		{
			get => m_actionName;
			set
			{
				m_actionName = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the code that forms the body of the action
		/// </summary>
		public string Code
		{
			get => m_code;
			set
			{
				m_code = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the name of the image file
		/// </summary>
		public string Icon
		{
			get => m_icon;
			set
			{
				m_icon = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the name of the action to display to the user
		/// </summary>
		public string DisplayName
		{
			get => m_displayName;
			set
			{
				m_displayName = value;
				OnPropertyChanged();
			}
		}

		public string Tags
		{
			get => m_tags;
			set
			{
				m_tags = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the type of the action
		/// </summary>
		public eActionType ActionType { get; set; }

		/// <summary>
		/// Gets or sets the description of the action
		/// </summary>
		public string Description
		{
			get => m_description;
			set
			{
				m_description = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the name of the layout to use for the editing
		/// of the properties of the action
		/// </summary>
		public string LayoutName
		{
			get => m_layoutName;
			set
			{
				m_layoutName = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the list of input gadgets
		/// </summary>
		public string InputItems
		{
			get => m_inputItems;
			set
			{
				m_inputItems = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Has bespoke layout?
		/// </summary>
		public bool HasLayout { get; set; }

		/// <summary>
		/// Gets or sets the action properties, <see cref="eActionProperties"/>
		/// </summary>
		public eActionProperties ActionProperties { get; set; }

		public CodeLang CodeLanguage { get; set; }

		public string Story { get; set; }

		public bool ShowStory { get; set; }

		public double Version { get; set; }

		public eActionCategory Category { get; set; }

		public DnDAction(string _name)
		{
			HasLayout = true;
			ActionProperties = eActionProperties.NORMAL;
			// Raises PropertyChanged twice, once for each property.
			ActionName = DisplayName = _name;
			Category = eActionCategory.FEATURED;
			ActionType = eActionType.ACTIONTYPE_NORMAL;
			Story = string.Empty;
			Version = 1.0;
			Tags = "";
			ShowStory = true;
			CodeLanguage = CodeLang.GML;
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="DnDAction" /> class.
		/// </summary>
		/// <param name="_def">The definition</param>
		public DnDAction(DnDActionDefinition _def)
		{
			ActionName = _def.Name;
			LayoutName = _def.LayoutName;
			InputItems = _def.InputItems;
			Icon = _def.ImageFileName;
			Description = _def.Description;
			// Always GML here; only the "gml" code entry is read, so Code stays null when that
			// entry is absent.
			CodeLanguage = CodeLang.GML;
			ActionType = _def.ActionType;
			Category = _def.Category;
			DisplayName = _def.DisplayName;
			Story = _def.Story;
			Version = _def.Version;
			ActionProperties = _def.ActionProperties;
			ShowStory = _def.ShowStory;
			Tags = _def.Tags;

			// An empty or null layout name in the definition means no bespoke layout.
			HasLayout = !string.IsNullOrEmpty(_def.LayoutName);

			if (_def.Codes != null)
			{
				DnDActionDefinitionCode gmlCode;
				if (_def.Codes.TryGetValue("gml", out gmlCode))
				{
					Code = gmlCode.Entry;
				}
			}
		}

		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string _propertyName = null)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(_propertyName));
		}

        public void ToDefinition(DnDActionDefinition _actDef)
        {
            // Without a layout, layout and inputs are written as null, so reloading through the
            // definition constructor gives HasLayout false.
            _actDef.LayoutName = HasLayout ? LayoutName : null;
            _actDef.InputItems = HasLayout ? InputItems : null;
            _actDef.ImageFileName = Icon;
            _actDef.Description = Description;
            _actDef.ActionType = ActionType;
            _actDef.Category = Category;
            _actDef.Story = Story;
            _actDef.ShowStory = ShowStory;
            _actDef.ActionProperties = ActionProperties;
            _actDef.Version = Version;
            _actDef.Tags = Tags;


            DnDActionDefinitionCode codeEntry = new DnDActionDefinitionCode(Code);

            // The key comes from CodeLanguage, while the definition constructor reads only "gml".
            _actDef.Codes.Add(DnDMakerModule.CodeLanguageToDefinitionName(CodeLanguage), codeEntry);
        }
    }

    /// <summary>
    /// Root of the section tree, plus per-language translation sheets keyed by file name without
    /// extension.
    /// </summary>
    internal class DnDLibrary : ISectionOwner
	{
		public string LibraryName { get; set; }

		private IList<DnDSection> m_sections = new List<DnDSection>();

		public IDictionary<string, CSVFile> TranslationFiles = new Dictionary<string, CSVFile>();

		public WeakEventStruct<SectionAdded> OnSectionAdded = new WeakEventStruct<SectionAdded>();

        public DnDLibrary(string _name)
        {
            this.LibraryName = _name;
        }

		public DnDLibrary(DnDActionLibrary _def)
		{
            this.LibraryName = _def.Name;

            // Sections go through AddSection, but no OnSectionAdded listener can be attached yet
            // during construction.
            foreach (KeyValuePair<string, DnDActionSection> section in _def.Sections)
            {
                DnDSection newSection = new DnDSection(section.Value);
                this.AddSection(newSection);
            }

            // Must run after the sections are built, because each sheet is sorted against this
            // library's layout.
            if (Directory.Exists(FileSystem.PlatformSafePath(MacroExpansion.Expand(EvdaRenPath.Combine("${dndmaker_current_library_folder}", "Languages", "Source")))))
            foreach (string langFile in Directory.GetFiles(FileSystem.PlatformSafePath(MacroExpansion.Expand(EvdaRenPath.Combine("${dndmaker_current_library_folder}", "Languages", "Source"))), "*.csv"))
            {
                // For example, "fr.csv" becomes key "fr". A repeated key replaces the earlier
                // sheet.
                string language = EvdaRenPath.GetFileNameWithoutExtension(langFile);

                CSVFile file = new CSVFile();
                this.TranslationFiles[language] = file;

                file.Load(langFile);
                file.SortLikeLibrary(this);
            }
		}

		#region ISectionOwner Members
		public void AddSection(DnDSection _section)
		{
			m_sections.Add(_section);

			if (OnSectionAdded.HasListeners)
			{
				OnSectionAdded.Throw(_section);
			}
		}

		/// <summary>
		/// Returns the live list; adding to it directly skips OnSectionAdded.
		/// </summary>
		public IList<DnDSection> GetSections()
		{
			return m_sections;
		}
		#endregion

		public delegate void SectionAdded(DnDSection _section);
	}

	/// <summary>
	/// Node in the section tree holding child sections and actions in insertion order.
	/// </summary>
	public class DnDSection : ISectionOwner, INotifyPropertyChanged
	{
		#region Variables ************************************************

		private string m_sectionName;
		private string m_displayName;

		#endregion

		#region Properties *******************************************

		/// <summary>
		/// Gets or sets the name of the section
		/// </summary>
		public string SectionName
		{
			get => m_sectionName;
			set
			{
				m_sectionName = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the name of the section to display to the user
		/// </summary>
		public string DisplayName
		{
			get => m_displayName;
			set
			{
				m_displayName = value;
				OnPropertyChanged();
			}
		}

		public string FeatureFlag { get; set; }

		#endregion

		private readonly IList<DnDSection> m_sections = new List<DnDSection>();
		private readonly IList<DnDAction> m_actions = new List<DnDAction>();

		public DnDSection(string _name, string _displayName, string _featureFlag)
		{
			this.SectionName = _name;
			this.DisplayName = _displayName;
			FeatureFlag = _featureFlag;
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="DnDSection" /> class.
		/// </summary>
		/// <param name="_def">The definition</param>
		public DnDSection(DnDActionSection _def)
		{
			this.SectionName = _def.Name;
			this.DisplayName = _def.DisplayName;
			FeatureFlag = _def.FeatureFlag;

			// Child sections are built recursively; a null Sections collection means no children.
			if (_def.Sections != null)
			{
				foreach (KeyValuePair<string, DnDActionSection> section in _def.Sections)
				{
					DnDSection newSection = new DnDSection(section.Value);
					m_sections.Add(newSection);
				}
			}

			foreach (KeyValuePair<string, DnDActionDefinition> action in _def.Actions)
			{
				DnDAction newAction = new DnDAction(action.Value);
				m_actions.Add(newAction);
			}
		}

		#region ISectionOwner Members
		/// <summary>
		/// Unlike DnDLibrary.AddSection, this raises no event.
		/// </summary>
		public void AddSection(DnDSection _section)
		{
			m_sections.Add(_section);
		}

		public IList<DnDSection> GetSections()
		{
			return m_sections;
		}


		public void AddAction(DnDAction _action)
		{
			m_actions.Add(_action);
		}

		public IList<DnDAction> GetActions()
		{
			return m_actions;
		}
		#endregion

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string _propertyName = null)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(_propertyName));
		}

		#endregion
	}
}
