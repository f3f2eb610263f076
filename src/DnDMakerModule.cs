/*
 * Runs an in-IDE designer for drag-and-drop action libraries. Initialise loads the "DnDMaker"
 * layout, builds the panels around the maker window, and wires the edit area, library view and
 * groups tree events to handlers that keep the properties, layout and groups panels showing the
 * same gadget. Library state lives in m_library, m_isLibrary and m_isMakingLibrary, and most
 * commands check these flags first and show a popup when no library is loaded or one is still
 * being created. EditNode loads the selected action into every panel, and SaveNode writes the edit
 * area back into the shared LayoutDocument. SaveLibrary and ExportLibrary then write that document
 * as layout.xml next to a JSON definition that BuildDefinition builds recursively, at paths held
 * in macros set by PrepareNewLibrary and LoadLibrary. Destroying the desktop tab disposes the
 * module, which clears the static active flag and unregisters the shortcuts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using Core.CoreOS.FileAPI;
using CorePlugins.Attributes;
using DnDMaker.DnD;
using DnDMaker.Hotkeys;
using DnDMaker.LayoutWizard;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.DnD.Definitions;
using EvdaRenStudio.FileAPI;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Gadgets.TextEditor;
using EvdaRenStudio.GUI.Layout;
using EvdaRenStudio.GUI.Styles;
using EvdaRenStudio.KeyboardShortcuts;
using EvdaRenStudio.Plugins;
using EvdaRenStudio.TextEditor;

namespace DnDMaker
{
    [Module("Dialog Editor", "Allows creation of dialogs for use inside the IDE for plugin developers")]
    class DnDMakerModule : IProvideIDE, IDisposable, IShortcutContext
    {
        #region Constants

        /// <summary>
        /// Expanded once in Initialise and published as the dndmaker_cache_directory macro.
        /// PrepareNewLibrary builds its library folder macros under that macro.
        /// </summary>
        const string CACHE_DIR = "${system_cache_directory}/DnD_Cache/";

        #endregion
        #region Members

        /// <summary>
        /// Static, so it is shared by every instance. While it is set, Initialise returns at once,
        /// and only the managed Dispose path clears it again.
        /// </summary>
        static bool m_isActive;

        /// <summary>
        /// Property names that RecursiveRecreateGadgets copies from any gadget. Properties declared
        /// on a type implementing IDnDGadgetBase are copied as well, whether or not they are listed
        /// here.
        /// </summary>
        readonly string[] PROPERTY_WHITELIST = new string[] { "Left", "Top", "Right", "Bottom", "MarginLeft", "MarginTop", "MarginRight", "MarginBottom", "Width", "Height", "Caption", "StackOrder", "ResizeMode" };

        /// <summary>
        /// Assigned only in Initialise, after the maker window has been found. Every method that
        /// goes through Ide.WindowManager relies on Initialise having reached that point.
        /// </summary>
        internal ModulePackage Ide;

        /// <summary>
        /// The new-library wizard window while it is open. ConfirmNewLibrary and CancelNewLibrary
        /// destroy it and set this back to null.
        /// </summary>
        Window m_libraryWizardWindow;

        /// <summary>
        /// At most one popup is tracked. ShowPopUp closes the previous one first, and the popup's
        /// destroy and close callbacks set this back to null.
        /// </summary>
        Window m_popup;

        Label m_designerTitle;

        /// <summary>
        /// The node produced by the last PreviewNode callback. It is null when nothing is being
        /// previewed, and EvaluateNode refuses to run without it.
        /// </summary>
        DnDNode m_previewNode;

        /// <summary>
        /// A detached copy of the gadget hierarchy made by CopyGadget, not the selected gadget
        /// itself, so later edits to the source do not change what PasteGadget inserts.
        /// </summary>
        GUIBase m_copyGadget;

        /// <summary>
        /// Created on first export and kept, so the folder chosen last time is remembered through
        /// InitialDirectory.
        /// </summary>
        ISaveFileDialog m_saveDialog;

        /// <summary>
        /// Created on first load and kept, so its InitialDirectory carries over to the next
        /// LoadLibrary call.
        /// </summary>
        IOpenFileDialog m_openDialog;

        /// <summary>
        /// Holds the layouts of all actions in one XML document. SaveNode writes into it through
        /// BuildToAction, LoadLibrary imports the matching layouts into it, PrepareNewLibrary
        /// replaces it, and save and export write it out as layout.xml.
        /// </summary>
        public XmlDocument LayoutDocument = LayoutManager.CreateLayoutDocument();

        /// <summary>
        /// Backing field for CurrentAction. Assign through the property so that the PropertyChanged
        /// subscription moves with it.
        /// </summary>
        DnDAction m_currentAction;

        Window m_makerWindow;

        /// <summary>
        /// The library being edited. It is replaced on both create and load, and is given to the
        /// library view through SetLibrary.
        /// </summary>
        DnDLibrary m_library;

        /// <summary>
        /// m_isLibrary becomes true once a library has been created or loaded. m_isMakingLibrary is
        /// true while the new-library wizard is open, and most commands are blocked while it is
        /// set.
        /// </summary>
        bool m_isLibrary, m_isMakingLibrary;

        #region Panels

        ArgumentGadgetTree m_argumentTree;

        GuiGadgetTree m_gadgetTree;

        ArgumentPropertiesPanel m_propertiesPanel;

        ArgumentLayoutPanel m_layoutPanel;

        LayoutGroupsTree m_layoutGroups;

        Library m_libraryView;

        EditDisplayArea m_editArea;

        ActionPropertiesPanel m_actionProperties;

        GroupCodeView m_codeView;

        LayoutWizard.LayoutWizard m_layoutWizard;

        #endregion

        /// <summary>
        /// The shortcuts that AddShortcuts registered. They are kept so that Dispose unregisters
        /// exactly these and no others.
        /// </summary>
        Shortcut[] m_shortcuts;

        /// <summary>
        /// Set by the first Dispose call, so any later call returns at once.
        /// </summary>
        bool m_disposed;

        #endregion
        #region Properties

        /// <summary>
        /// Exposes the same package that Initialise stored in Ide. It is null until Initialise
        /// succeeds.
        /// </summary>
        public ModulePackage Package
        {
            get { return Ide; }
        }

        /// <summary>
        /// Swapping the action unsubscribes from the old one before subscribing to the new one, so
        /// only the current action can retitle the designer. Assigning the same action returns
        /// early, which keeps the handler from being attached twice.
        /// </summary>
        DnDAction CurrentAction
        {
            get { return m_currentAction; }
            set
            {
                if (m_currentAction == value)
                    return;
                if (m_currentAction != null)
                    m_currentAction.PropertyChanged -= SelectedAction_PropertyChanged;
                m_currentAction = value;
                if (m_currentAction != null)
                    m_currentAction.PropertyChanged += SelectedAction_PropertyChanged;
            }
        }

        #endregion
        #region Interface

        /// <summary>
        /// Returns without doing anything if another instance is active or the layout yields no
        /// Window. Ide is set only after the window is found. The panels are built before any
        /// callbacks are hooked, the active flag is set after the tab is shown, and shortcuts are
        /// registered last.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            if (m_isActive)
                return;
            var gadgets = _ide.WindowManager.CreateLayout("DnDMaker");
            if (gadgets == null || gadgets.Count == 0)
                return;
            m_makerWindow = gadgets[0] as Window;
            if (m_makerWindow == null)
                return;
            Ide = _ide;
            // Until an action is edited, the title shows the localised "no action" string as its
            // argument.
            m_designerTitle = m_makerWindow.FindGadget<Label>("label_designer_title");
            m_designerTitle.LocalisationArguments = new string[] { Language.GetString("GMLVisualMaker_NoAction") };
            // Build panels
            PropertyGadgetFactory.Load();
            m_argumentTree = new ArgumentGadgetTree(m_makerWindow);
            m_gadgetTree = new GuiGadgetTree(m_makerWindow);
            m_propertiesPanel = new ArgumentPropertiesPanel(this, m_makerWindow);
            m_layoutPanel = new ArgumentLayoutPanel(this, m_makerWindow);
            m_layoutGroups = new LayoutGroupsTree(this, m_makerWindow);
            m_libraryView = new Library(this, m_makerWindow);
            m_editArea = new EditDisplayArea(this, m_makerWindow);
            m_actionProperties = new ActionPropertiesPanel(this, m_makerWindow);
            m_codeView = new GroupCodeView(m_makerWindow);
            m_layoutWizard = new LayoutWizard.LayoutWizard(this);
            // Hookup callbacks
            m_editArea.OnActionAdded.DoEveryTime(EditArea_ActionAdded);
            m_editArea.OnGadgetSelected.DoEveryTime(EditArea_GadgetSelected);
            m_editArea.OnGadgetUpdated.DoEveryTime(EditArea_GadgetUpdated);
            m_editArea.OnGadgetDeselected.DoEveryTime(EditArea_GadgetDeselected);
            m_editArea.OnGadgetAdded.DoEveryTime(EditArea_GadgetAdded);
            m_editArea.OnLayoutCleared.DoEveryTime(EditArea_LayoutCleared);
            m_libraryView.OnAddedSection.DoEveryTime(Library_SectionAdded);
            m_libraryView.OnRemoveAction.DoEveryTime(Library_ActionRemoved);
            m_layoutGroups.OnGadgetSelected.DoEveryTime(Groups_GadgetSelected);
            // Launch
            ShowMaker(m_makerWindow);
            m_isActive = true;
            // The cache path is expanded at this point and stored, so the later Libraries paths
            // build on a concrete folder.
            MacroExpansion.Add("dndmaker_cache_directory", MacroExpansion.Expand(CACHE_DIR));
            // Stored so that Dispose unregisters exactly this set.
            m_shortcuts = AddShortcuts();
        }

        /// <summary>
        /// The tab is excluded from layout serialisation. Its destruction calls Dispose, so closing
        /// the tab is what releases the active flag and the shortcuts.
        /// </summary>
        void ShowMaker(Window _window)
        {
            var tab = Ide.WindowManager.OpenLocalisedDesktopTab("GMLVisualMaker_AppTitle");
            tab.IgnoreLayoutSerialization = true;
            tab.OnDestroyed.DoEveryTime((_gadget) => Dispose());
            tab.AddChildGadget(_window);
        }

        /// <summary>
        /// Only ActionName changes are acted on. The title then takes the current action's new
        /// name.
        /// </summary>
        void SelectedAction_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == "ActionName")
                m_designerTitle.LocalisationArguments = new string[] { CurrentAction.ActionName };
        }

        /// <summary>
        /// Every failure path resets m_isMakingLibrary, so NewLibrary can be tried again. Both the
        /// destroy callback and the close callback reset the flag and return focus to the maker, so
        /// either way of dismissing the wizard unblocks commands.
        /// </summary>
        void ShowLibraryWizard()
        {
            var gadgets = Ide.WindowManager.CreateLayout("DnDMaker_LibraryWizard");
            if (gadgets == null || gadgets.Count == 0)
            {
                m_isMakingLibrary = false;
                return;
            }
            m_libraryWizardWindow = gadgets[0] as Window;
            if (m_libraryWizardWindow == null)
            {
                m_isMakingLibrary = false;
                return;
            }
            m_libraryWizardWindow.OnDestroyed.DoEveryTime((_gadget) =>
            {
                m_isMakingLibrary = false;
                Ide.WindowManager.SetFocus(m_makerWindow, true, false);
            });
            m_libraryWizardWindow.OnCloseBegin.DoEveryTime(() =>
            {
                m_isMakingLibrary = false;
                Ide.WindowManager.SetFocus(m_makerWindow, true, false);
            });
            Ide.WindowManager.AddWindow(m_libraryWizardWindow);
            Ide.WindowManager.SetFocus(m_libraryWizardWindow, true, false);
        }

        /// <summary>
        /// A selection made in the groups tree is pushed to the properties panel, the layout panel
        /// and the edit area. The groups tree itself is not told, because it is where the selection
        /// came from.
        /// </summary>
        void Groups_GadgetSelected(IDnDGadgetBase _gadget)
        {
            m_propertiesPanel.Select(_gadget);
            m_layoutPanel.Select(_gadget);
            m_editArea.Select(_gadget);
        }

        /// <summary>
        /// Removing any action other than the current one leaves editing state untouched. Removing
        /// the current one clears the panels and sets CurrentAction to null, which also unhooks its
        /// PropertyChanged handler.
        /// </summary>
        void Library_ActionRemoved(DnDAction _action)
        {
            if (_action != CurrentAction)
                return;
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
            m_layoutGroups.Deselect();
            m_actionProperties.Deselect();
            CurrentAction = null;
        }

        void Library_SectionAdded(DnDSection _section)
        {
        }

        /// <summary>
        /// After a clear, the groups tree is rebuilt from the action, and the gadget-specific
        /// panels drop their selection.
        /// </summary>
        void EditArea_LayoutCleared(DnDAction _action)
        {
            m_layoutGroups.SetAction(_action);
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
        }

        /// <summary>
        /// Adds the new action to the library view, selects it there and points the panels at it.
        /// CurrentAction is not set here; NewNode sets it from the value returned by
        /// m_editArea.New.
        /// </summary>
        void EditArea_ActionAdded(DnDAction _action)
        {
            m_libraryView.AddAction(_action, true);
            m_libraryView.Select(_action);
            m_layoutGroups.SetAction(_action);
            m_actionProperties.Select(_action);
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
            m_designerTitle.LocalisationArguments = new string[] { _action.ActionName };
        }

        /// <summary>
        /// The groups tree may not be bound to an action yet, for example right after a new node is
        /// created, so it is bound to the current action before the gadget is added.
        /// </summary>
        void EditArea_GadgetAdded(IDnDGadgetBase _gadget)
        {
            if (m_layoutGroups.CurrentAction == null)
                m_layoutGroups.SetAction(m_currentAction);
            m_layoutGroups.AddArgumentGadget(_gadget);
        }

        void EditArea_GadgetSelected(IDnDGadgetBase _gadget)
        {
            m_propertiesPanel.Select(_gadget);
            m_layoutPanel.Select(_gadget);
            m_layoutGroups.Select(_gadget);
        }

        /// <summary>
        /// Only the layout panel refreshes when a gadget changes. The properties panel and the
        /// groups tree are left as they are.
        /// </summary>
        void EditArea_GadgetUpdated(IDnDGadgetBase _gadget)
        {
            m_layoutPanel.Update();
        }

        void EditArea_GadgetDeselected()
        {
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
            m_layoutGroups.Deselect();
        }

        /// <summary>
        /// Each macro path is built from the macro name of the path before it. For example, library
        /// "Shapes" gets ${dndmaker_cache_directory}/Libraries/Shapes, then its Layouts and Wizard
        /// subfolders. It also resets the title, LayoutDocument and the panels, but leaves
        /// m_library untouched.
        /// </summary>
        void PrepareNewLibrary(string _libraryName)
        {
            MacroExpansion.Add("dndmaker_library_directory", EvdaRenPath.Combine("${dndmaker_cache_directory}", "Libraries"));
            MacroExpansion.Add("dndmaker_current_library_folder", EvdaRenPath.Combine("${dndmaker_library_directory}", _libraryName));
            MacroExpansion.Add("dndmaker_current_layouts_folder", EvdaRenPath.Combine("${dndmaker_current_library_folder}", "Layouts"));
            MacroExpansion.Add("dndmaker_current_wizard_directory", EvdaRenPath.Combine("${dndmaker_current_library_folder}", "Wizard"));
            m_designerTitle.LocalisationArguments = new string[] { Language.GetString("GMLVisualMaker_NoAction") };
            LayoutDocument = LayoutManager.CreateLayoutDocument();
            m_layoutPanel.Deselect();
            m_propertiesPanel.Deselect();
            m_layoutGroups.SetAction(null);
        }

        #endregion

        /// <summary>
        /// If the wizard is already open, this only focuses it. Otherwise SaveNode runs first so
        /// the current edit is stored in LayoutDocument, and the wizard's callback replaces the
        /// edit area contents with the generated layout.
        /// </summary>
        [PluginFunction("dndmaker_layoutwizard", "", "Open the layout wizard")]
        public void OpenLayoutWizard()
        {
            if (m_layoutWizard.IsOpen)
            {
                m_layoutWizard.Focus();
                return;
            }
            SaveNode();
            m_layoutWizard.Open((IDnDGadgetBase _layout) =>
            {
                m_editArea.ClearLayout();
                m_editArea.AddGadget(_layout, true);
            }, CurrentAction);
        }

        /// <summary>
        /// The callback reproduces a manual edit: it selects the action, EditNode loads it, the
        /// layout is cleared and replaced, and SaveNode stores the result in LayoutDocument. The
        /// wizard is closed after this single action.
        /// </summary>
        [PluginFunction("dndmaker_regeneratelayout", "", "Regenerate current layout in the loaded library")]
        public void RegenerateCurrentLayout()
        {
            if (CurrentAction == null)
            {
                ShowPopUp("GMLVisualMaker_NotEditingAction");
                return;
            }
            if (!m_currentAction.CanRegenerateLayout)
            {
                ShowPopUp("GMLVisualMaker_CantRegenerateAction");
                return;
            }
            if (!m_layoutWizard.IsOpen)
                OpenLayoutWizard();
            SaveNode();
            m_layoutWizard.RegenerateLayouts(new List<DnDAction>() { m_currentAction }, (DnDAction _action, IDnDGadgetBase _layout) =>
            {
                m_libraryView.Select(_action);
                EditNode();
                m_editArea.ClearLayout();
                m_editArea.AddGadget(_layout, true);
                SaveNode();
                m_layoutWizard.Close();
            });
        }

        /// <summary>
        /// Runs the same per-action sequence as RegenerateCurrentLayout for every action in the
        /// library, but leaves the wizard open. Each action is loaded in turn, so the last one
        /// regenerated ends up as the current action.
        /// </summary>
        [PluginFunction("dndmaker_regeneratelayouts", "", "Regenerate all layouts in the loaded library")]
        public void RegenerateAllLayouts()
        {
            if (!m_layoutWizard.IsOpen)
                OpenLayoutWizard();
            SaveNode();
            m_layoutWizard.RegenerateLayouts(m_libraryView.GetAllActions(), (DnDAction _action, IDnDGadgetBase _layout) =>
            {
                m_libraryView.Select(_action);
                EditNode();
                m_editArea.ClearLayout();
                m_editArea.AddGadget(_layout, false);
                SaveNode();
            });
        }

        #region Shortcuts

        /// <summary>
        /// Any entry for which AddShortcut returned null is removed, so the returned array and
        /// RemoveShortcuts only see shortcuts that were actually registered.
        /// </summary>
        Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<Shortcut> {
                AddShortcut(HotkeyNames.NewLibrary, NewLibrary),
                AddShortcut("Open", LoadLibrary),
                AddShortcut("Save", SaveLibrary),
                AddShortcut(HotkeyNames.ExpandLocalisation, ExpandLocalisation),
                AddShortcut(HotkeyNames.ExportLibrary, ExportLibrary),
                AddShortcut("Enter", EditNode),
                AddShortcut("Rename", RenameSectionOrAction),
                AddShortcut("New", NewNode),
                AddShortcut("Copy", CopyGadget),
                AddShortcut("Cut", CutGadget),
                AddShortcut("Paste", PasteGadget),
                AddShortcut(HotkeyNames.PreviewNode, PreviewNode),
                AddShortcut(HotkeyNames.EvaluateNode, EvaluateNode),
                AddShortcut("Delete", RemoveGadget),
                AddShortcut("Backspace", RemoveGadget),
            };

            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// Registers a developer-only shortcut bound to this module as its context. A null action
        /// is logged and yields null instead of a shortcut.
        /// </summary>
        Shortcut AddShortcut(string hotkeyName, Action action)
        {
            if (action == null)
            {
                Log.WriteLine(eLog.warning, $"Error registering shortcut '{hotkeyName}' in {nameof(DnDMakerModule)} - Action is required");
                return null;
            }
            Shortcut shortcut = new ModuleShortcut(hotkeyName, action, this);
            shortcut.IsDeveloperOnly = true;
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        /// <summary>
        /// A failed unregister is logged and the loop continues with the remaining shortcuts. A
        /// null array does nothing.
        /// </summary>
        void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
                return;
            foreach (var shortcut in shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                    Log.WriteLine(eLog.warning, "Error removing shortcut from DnDMakerModule");
            }
        }
        #endregion

        /// <summary>
        /// Calls made while the wizard is open are ignored. The flag is set before the wizard is
        /// shown, and ShowLibraryWizard clears it again if the window cannot be created.
        /// </summary>
        [PluginFunction("dndmaker_newlibrary", "", "Make a new Drag and Drop library")]
        public void NewLibrary()
        {
            if (m_isMakingLibrary)
                return;
            m_isMakingLibrary = true;
            ShowLibraryWizard();
        }

        /// <summary>
        /// The name is read before the wizard window is destroyed. If the name is empty or the
        /// window is already gone, nothing else happens: the previous library and m_isLibrary stay
        /// as they were.
        /// </summary>
        [PluginFunction("dndmaker_confirmnewlibrary", "", "User confirmed creation of the new library")]
        public void ConfirmNewLibrary()
        {
            m_isMakingLibrary = false;
            var name = string.Empty;
            if (m_libraryWizardWindow != null && !m_libraryWizardWindow.Destroyed)
            {
                var textbox = m_libraryWizardWindow.FindGadget<TextBox>("textbox_name");
                if (textbox != null)
                    name = textbox.Text;
                m_libraryWizardWindow.Destroy();
                m_libraryWizardWindow = null;
            }
            if (string.IsNullOrEmpty(name))
                return;
            // Start a library
            PrepareNewLibrary(name);
            // A new library starts with a fresh LayoutDocument from PrepareNewLibrary and is
            // marked loaded, which unblocks the editing commands.
            m_library = new DnDLibrary(name);
            m_libraryView.SetLibrary(m_library);
            m_isLibrary = true;
        }

        [PluginFunction("dndmaker_cancelnewlibrary", "", "User cancelled creation of the new library")]
        public void CancelNewLibrary()
        {
            if (m_libraryWizardWindow != null && !m_libraryWizardWindow.Destroyed)
            {
                m_libraryWizardWindow.Destroy();
                m_libraryWizardWindow = null;
            }
            m_isMakingLibrary = false;
        }

        /// <summary>
        /// Blocked while the new-library wizard is open. The file dialog accepts a single .json
        /// file and not folders.
        /// </summary>
        [PluginFunction("dndmaker_loadlibrary", "", "Load an existing Drag and Drop library")]
        public void LoadLibrary()
        {
            if (m_isMakingLibrary)
                return;
            // Offer to save the library
            if (m_isLibrary)
            {
                // Either answer clears m_isLibrary, so the repeated call passes this check and goes
                // to the file dialog.
                ShowQuestion("GMLVisualMaker_UnsavedLibrary", () =>
                {
                    SaveLibrary();
                    m_isLibrary = false;
                    LoadLibrary();
                }, () =>
                {
                    m_isLibrary = false;
                    LoadLibrary();
                });
                return;
            }
            // Set-up the filedialog
            if (m_openDialog == null)
            {
                m_openDialog = FileSystem.OpenFileDialog();
                m_openDialog.MultiSelect = false;
                m_openDialog.Filters = new List<Tuple<string, string>>() { new Tuple<string, string>(Language.GetString("FileFilters_Info", "JSON"), "*.json") };
                m_openDialog.SelectFolder = false;
            }
            // Shows the dialog and loads the library when the user selects a file
            m_openDialog.ShowDialog((object _result, object _data) =>
            {
                // Any exception raised while loading is logged and reported with a popup.
                // m_isLibrary is only set true after the library has been built and handed to the
                // view.
                try
                {
                    var filename = _result as string;
                    if (string.IsNullOrEmpty(filename))
                        return;

                    m_openDialog.InitialDirectory = EvdaRenPath.GetDirectoryName(filename);
                    var library = DnDActionLibrary.Load(filename);
                    // The macros are first built from the library's own name. The library folder
                    // macro is then replaced with the folder of the chosen file, so SaveLibrary
                    // writes the JSON back beside the file that was opened.
                    PrepareNewLibrary(library.Name);
                    // Point the library folder at the selected file and load the layouts
                    MacroExpansion.Add("dndmaker_current_library_folder", m_openDialog.InitialDirectory);
                    // layout.xml is read into ids, keyed by LayoutID, so it can be filtered
                    // against the library's actions below. The whole Layouts folder is then also
                    // passed to LayoutManager.
                    var layoutFilepath = EvdaRenPath.Combine(EvdaRenPath.GetDirectoryName(filename), "Layouts", "layout.xml");
                    var ids = new System.Collections.Concurrent.ConcurrentDictionary<LayoutID, XmlElement>();
                    LayoutManager.LoadLayout(layoutFilepath, ids);
                    LayoutManager.LoadLayoutFolder(EvdaRenPath.Combine(EvdaRenPath.GetDirectoryName(filename), "Layouts"));
                    m_library = new DnDLibrary(library);
                    m_libraryView.SetLibrary(m_library);
                    m_isLibrary = true;

                    // Adds one menu entry per translation file key. C# gives each foreach
                    // iteration its own file variable, so each entry opens the table for its own
                    // CSV and passes isdefault as true.
                    var langMenu = m_makerWindow.FindGadget<MenuBarEntry>("menu_translations");
                    if (langMenu != null)
                    {
                        // The sheets of an earlier library leave the menu first.
                        foreach (var entry in langMenu.ContextMenu.ChildGadgets.ToList())
                            entry.RemoveFromParent();
                        foreach (var file in m_library.TranslationFiles.Keys)
                        {
                            langMenu.ContextMenu.AddEntry(0, file, null, null, () => EditLanguage(m_library.TranslationFiles[file], true));
                        }
                    }


                    // A deferred query, so it is evaluated again for each Contains call below. It
                    // collects the LayoutName of every action in the sections that GetSections
                    // returns.
                    var actionnames = from a in m_library.GetSections().SelectMany(_l => _l.GetActions()) select a.LayoutName;

                    // A layout whose name matches no action's LayoutName is removed from ids. A
                    // matching one is deep-imported into LayoutDocument, because an element that
                    // belongs to another XmlDocument cannot be appended directly. ToList takes a
                    // snapshot before anything is removed.
                    foreach (var entry in ids.ToList())
                    {
                        if (!actionnames.Contains(entry.Key.Name))
                        {
                            XmlElement old;
                            ids.TryRemove(entry.Key, out old);
                        }
                        else
                        {
                            XmlNode import = LayoutDocument.ImportNode(entry.Value, true);
                            LayoutDocument.DocumentElement.AppendChild(import);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(eLog.error, "Loading library failed: " + ex.ToString());
                    ShowPopUp("GMLVisualMaker_OpenFailed");
                }
            },
            (FileError _result, string _message, object _data) =>
            {
                // A failure reported by the dialog gets the same popup as an exception thrown
                // while loading.
                ShowPopUp("GMLVisualMaker_OpenFailed");
            });
        }

        /// <summary>
        /// Builds a two-row grid: the table fills the remaining height and the Done button sits in
        /// an auto-sized row. Each TextBox writes straight into its CSV entry as the text changes,
        /// so edits live in memory until SaveLibrary writes the translation files.
        /// </summary>
        void EditLanguage(CSVFile file, bool isdefault)
        {
            var window = new Window(eWindowFlags.AllowMove | eWindowFlags.Resizable | eWindowFlags.windowScrollbars);
            window.Title = "Translation: " + EvdaRenPath.GetFileNameWithoutExtension(file.Filename);
            var cont = new Grid(1, 2, "grid_container");
            cont.GridResizeMode = eGridResizeMode.fillHeight;
            cont.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.PERCENTAGE);
            cont.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.PIXEL);
            // There is one relative column. Row 0 is relative with weight 1, so it takes the free
            // height, and row 1 is auto-sized to fit the button.
            cont.GridColumnLayout = new GridLayout[] { new GridLayout(1f, eGridLayoutMode.levelRelative) };
            cont.GridRowLayout = new GridLayout[] { new GridLayout(1f, eGridLayoutMode.levelRelative), new GridLayout(0, eGridLayoutMode.levelAuto) };

            //Add the table
            var table = new TableGadget();
            table.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.PERCENTAGE);
            table.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.PIXEL);

            // The default file has no separate translation column, so it shows three headings
            // instead of four.
            if (!isdefault)
                table.SetHeadings(new string[] { "GMLVisualMaker_LangName", "GMLVisualMaker_LangEng", "GMLVisualMaker_LangTrans", "GMLVisualMaker_LangDesc" });
            else
                table.SetHeadings(new string[] { "GMLVisualMaker_LangName", "GMLVisualMaker_LangEng", "GMLVisualMaker_LangDesc" });

            foreach (var entry in file.Entries)
            {
                var name = new TextBox(entry.Name);
                name.OnTextChanged.DoEveryTime(text => { entry.Name = text; });

                var desc = new TextBox(entry.Description);
                desc.OnTextChanged.DoEveryTime(text => { entry.Description = text; });

                if (isdefault)
                {
                    var english = new TextBox(entry.EnglishVersion);
                    // In the default file, editing the English text also overwrites Translation,
                    // which keeps the two equal. Yellow marks a cell that has been edited.
                    english.OnTextChanged.DoEveryTime(text => { english.ContentColour = Colour.Yellow; entry.EnglishVersion = text; entry.Translation = text; });
                    table.AddRow(new GUIBase[] { name, english, desc });
                }
                else
                {
                    var english = new TextBox(entry.EnglishVersion);
                    english.OnTextChanged.DoEveryTime(text => { english.ContentColour = Colour.Yellow; entry.EnglishVersion = text; });

                    var translation = new TextBox(entry.Translation);
                    translation.OnTextChanged.DoEveryTime(text => { translation.ContentColour = Colour.Yellow; entry.Translation = text; });

                    table.AddRow(new GUIBase[] { name, english, translation, desc });
                }
            }

            cont.AddChildGadget(table, 0, 0);

            // Done only closes the window, because every edit has already been applied to the
            // entries.
            var doneButton = new Button { LocalisedLabel = "Button_Done" };
            doneButton.OnButtonClick.DoEveryTime(() =>
            {
                window.Close();
            });

            cont.AddChildGadget(doneButton, 1, 0);
            window.AddChildGadget(cont);
            Ide.WindowManager.AddWindow(window);
            Ide.WindowManager.SetFocus(window, true, false);
        }

        /// <summary>
        /// SaveNode runs first so the open edit reaches LayoutDocument. The directories and
        /// layout.xml are written synchronously through wait(), while the translation CSVs and the
        /// JSON are written asynchronously with their own progress bars.
        /// </summary>
        [PluginFunction("dndmaker_savelibrary", "", "Save the Drag and Drop library")]
        public void SaveLibrary()
        {
            if (m_isMakingLibrary || !m_isLibrary)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            SaveNode();
            try
            {
                var libraryFolder = "${dndmaker_current_library_folder}";
                var layoutFilepath = EvdaRenPath.Combine("${dndmaker_current_layouts_folder}", "layout.xml");
                FileSystem.CreateDirectory(libraryFolder).wait();
                FileSystem.CreateDirectory("${dndmaker_current_layouts_folder}").wait();
                FileSystem.WriteXML(layoutFilepath, LayoutDocument).wait();
                var library = m_libraryView.Build();
                var definition = new DnDActionLibrary(library.LibraryName);
                // Passing null as the section makes the top-level sections go into the library's
                // own Sections. The namespace starts as the library name.
                BuildDefinition(definition, null, library, library.LibraryName);
                var filename = EvdaRenPath.Combine(libraryFolder, library.LibraryName + ".json");
                // Counts CSV writes still outstanding. The first file opens the bar, and each
                // finished write, successful or not, decrements the count. With two files whose
                // writes finish after the loop, the count is 2, then 1, then 0, and the bar
                // completes at 0.
                var csvcount = 0;
                //Do each csv file
                foreach (var file in library.TranslationFiles)
                {
                    if (++csvcount == 1)
                        Ide.WindowManager.UpdateProgressBar("ProgressBar_dndmakerloc", 0, true);

                    var name = file.Key;
                    // Each translation goes to Languages/Source/<key>.csv under the library
                    // folder.
                    var path = EvdaRenPath.Combine(libraryFolder, "Languages", "Source", name + ".csv");
                    var content = file.Value.ToString();

                    FileSystem.WriteText(path, content, (x, y) => { if (--csvcount == 0) Ide.WindowManager.CompleteProgressBar("ProgressBar_dndmakerloc"); },
                                                        (x, y, z) => { if (--csvcount == 0) Ide.WindowManager.CompleteProgressBar("ProgressBar_dndmakerloc"); ShowPopUp("GMLVisualMaker_SaveError"); }, eFileMode.Text);
                }

                var fileContent = definition.Save();

                Ide.WindowManager.UpdateProgressBar("dndmaker", 0, true);
                FileSystem.WriteText(filename, fileContent, (x, y) => Ide.WindowManager.CompleteProgressBar("dndmaker"),
                                                        (x, y, z) => { Ide.WindowManager.CompleteProgressBar("dndmaker"); ShowPopUp("GMLVisualMaker_SaveError"); }, eFileMode.Text);
            }
            catch (Exception ex)
            {
                Log.WriteLine(eLog.error, "Saving library failed: " + ex.ToString());
                ShowPopUp("GMLVisualMaker_SaveError");
            }
        }

        /// <summary>
        /// Needs no loaded library. A source CSV is chosen first and then a destination, and
        /// DnDLanguage writes the expanded file there. A new pair of dialogs is created on every
        /// call.
        /// </summary>
        [PluginFunction("dndmaker_expandlocalisation", "", "Expand the localisation strings")]
        public void ExpandLocalisation()
        {
            var open = FileSystem.OpenFileDialog();
            open.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_Localisation"), "*.csv"));
            open.ShowDialog((object _result, object _data) =>
            {
                var save = FileSystem.SaveFileDialog();
                save.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_Localisation"), "*.csv"));
                save.ShowDialog((object _saveresult, object _savedata) =>
                {
                    DnDLanguage.ExpandLanguageFile(_result as string, _saveresult as string);
                },
                (FileError _saveresult, string _savemessage, object _savedata) =>
                {
                    ShowPopUp("GMLVisualMaker_ExpandLocalisationFailed");
                });

            },
            (FileError _result, string _message, object _data) =>
            {
                ShowPopUp("GMLVisualMaker_ExpandLocalisationFailed");
            });
        }

        [PluginFunction("dndmaker_exportlibrary", "", "Export the Drag and Drop library")]
        public void ExportLibrary()
        {
            if (m_isMakingLibrary || !m_isLibrary)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }

            // A "yes" answer saves the node and a "no" answer drops the unsaved flag. Either way
            // the repeated call gets past this check and reaches the folder dialog.
            if (m_editArea.HasUnsavedChanges)
            {
                ShowQuestion("GMLVisualMaker_UnsavedChanges", () =>
                {
                    SaveNode();
                    ExportLibrary();
                },
                () =>
                {
                    m_editArea.HasUnsavedChanges = false;
                    ExportLibrary();
                });
                return;
            }
            // Set-up the filedialog
            if (m_saveDialog == null)
            {
                // The filter uses an empty pattern with a directory label, so the result is used
                // as a folder path.
                m_saveDialog = FileSystem.SaveFileDialog();
                m_saveDialog.Filters = new List<Tuple<string, string>>() { new Tuple<string, string>(Language.GetString("FileFilters_Directory"), "") };
            }
            // Shows the dialog and exports the library when the user selects a folder
            m_saveDialog.ShowDialog((object _result, object _data) =>
            {
                try
                {
                    // Unlike SaveLibrary, export writes only layout.xml and the JSON definition,
                    // into the chosen folder, and reports completion with a popup. Translation
                    // CSVs are not written.
                    var newLibraryFolder = _result as string;
                    if (string.IsNullOrEmpty(newLibraryFolder))
                        return;
                    m_saveDialog.InitialDirectory = newLibraryFolder;
                    var library = m_libraryView.Build();
                    var layoutFolder = EvdaRenPath.Combine(newLibraryFolder, "Layouts");
                    var layoutFilepath = EvdaRenPath.Combine(layoutFolder, "layout.xml");
                    var libraryFilepath = EvdaRenPath.Combine(newLibraryFolder, library.LibraryName + ".json");
                    FileSystem.CreateDirectory(newLibraryFolder).wait();
                    FileSystem.CreateDirectory(layoutFolder).wait();
                    FileSystem.WriteXML(layoutFilepath, LayoutDocument).wait();
                    // Build a definition
                    var definition = new DnDActionLibrary(library.LibraryName);
                    BuildDefinition(definition, null, library, library.LibraryName);
                    var content = definition.Save();
                    FileSystem.WriteText(libraryFilepath, content, (x, y) => ShowPopUp("GMLVisualMaker_SaveComplete"),
                                         (x, y, z) => ShowPopUp("GMLVisualMaker_SaveError"), eFileMode.Text);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(eLog.error, "Exporting library failed: " + ex.ToString());
                    ShowPopUp("GMLVisualMaker_ExportFailed");
                }
            }, (x, y, z) => ShowPopUp("GMLVisualMaker_ExportFailed"));
        }

        /// <summary>
        /// Adds a section with an empty name.
        /// </summary>
        [PluginFunction("dndmaker_addsection", "", "Add a new library section")]
        public void AddSection()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            m_libraryView.AddSection("");
        }

        /// <summary>
        /// Unsaved changes are saved without asking. If no action is selected, the method stops
        /// after that save. CurrentAction is set before the panels are loaded, so the title handler
        /// follows the newly loaded action.
        /// </summary>
        [PluginFunction("dndmaker_editnode", "", "Edit the selected action", "command", null)]
        public void EditNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            if (m_editArea.HasUnsavedChanges)
                SaveNode();
            var action = m_libraryView.GetSelectedAction();
            if (action == null)
                return;
            CurrentAction = action;
            m_propertiesPanel.Deselect();
            m_layoutPanel.Deselect();
            m_layoutGroups.SetAction(action);
            m_editArea.Set(action);
            m_codeView.Set(action);
            m_actionProperties.Select(action);
            EditSection();
            m_designerTitle.LocalisationArguments = new string[] { action.ActionName };
        }

        /// <summary>
        /// When a section is selected, it is passed to the action properties panel. With no section
        /// selected, the panel is left unchanged.
        /// </summary>
        public void EditSection()
        {
            var section = m_libraryView.GetSelectedSection();
            if (section != null)
                m_actionProperties.SetSection(section);
        }

        [PluginFunction("dndmaker_renamesectionoraction", "", "Rename the selected library section")]
        public void RenameSectionOrAction()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            // Renaming is delegated to the library view, which acts on its selected node.
            m_libraryView.RenameSelectedNode();
        }

        [PluginFunction("dndmaker_removesectionoraction", "", "Remove the selected library section")]
        public void RemoveSectionOrAction()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            // Removing is delegated to the library view. If the current action is removed,
            // Library_ActionRemoved clears the editing state.
            m_libraryView.RemoveSectionOrAction();
        }

        [PluginFunction("dndmaker_newnode", "", "Make a new Drag and Drop node")]
        public void NewNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_libraryView == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            // Uses the same pattern as ExportLibrary: either answer settles the unsaved flag, and
            // the repeated call then creates the node.
            if (m_editArea.HasUnsavedChanges)
            {
                ShowQuestion("GMLVisualMaker_UnsavedChanges", () =>
                {
                    SaveNode();
                    NewNode();
                },
                () =>
                {
                    m_editArea.HasUnsavedChanges = false;
                    NewNode();
                });
                return;
            }
            // The action returned by New becomes current, which attaches the title handler to it.
            CurrentAction = m_editArea.New(250, 150);
        }

        [PluginFunction("dndmaker_savenode", "", "Save the Drag and Drop node")]
        public void SaveNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_layoutGroups == null || m_editArea == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            if (!m_isLibrary)
            {
                NewLibrary();
                return;
            }
            // With no current action there is nothing to build, so the method returns without a
            // popup. Otherwise the edit area writes its layout into LayoutDocument.
            if (CurrentAction == null)
                return;
            m_editArea.BuildToAction(LayoutDocument);
        }

        /// <summary>
        /// Only a gadget implementing IDnDGadgetBase can be copied. Activator.CreateInstance
        /// requires a public parameterless constructor on the gadget's runtime type.
        /// </summary>
        [PluginFunction("dndmaker_copygadget", "", "Copy the selected gadget hierarchy")]
        public void CopyGadget()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_layoutGroups == null || m_editArea == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            var selected = m_editArea.GetSelectedGadget();
            if (!(selected is IDnDGadgetBase))
            {
                ShowPopUp("GMLVisualMaker_NoSelectedGadget");
                return;
            }
            m_copyGadget = (GUIBase)Activator.CreateInstance(selected.GetType());
            RecursiveRecreateGadgets(selected, m_copyGadget);
        }

        [PluginFunction("dndmaker_cutgadget", "", "Cut the selected gadget hierarchy")]
        public void CutGadget()
        {
            // RemoveGadget runs after CopyGadget even when CopyGadget showed a popup instead of
            // copying.
            CopyGadget();
            RemoveGadget();
        }

        /// <summary>
        /// Copies the settable properties that pass the filter onto _newParent by reflection. Only
        /// StackPanel children are recreated, in StackedGadgets order. Each new child is attached
        /// to its new parent before its own properties are copied. Reference-type values are
        /// assigned, not cloned.
        /// </summary>
        void RecursiveRecreateGadgets(GUIBase _existing, GUIBase _newParent)
        {
            var newType = _newParent.GetType();

            // Set all whitelisted properties
            foreach (var prop in _existing.GetType().GetProperties())
            {
                if (prop.SetMethod == null)
                    continue;
                // For example, Width is copied because it is whitelisted. A non-whitelisted
                // property declared on a base class that does not implement IDnDGadgetBase is
                // skipped.
                if (!PROPERTY_WHITELIST.Contains(prop.Name) && !typeof(IDnDGadgetBase).IsAssignableFrom(prop.DeclaringType))
                    continue;
                try
                {
                    // A missing property (null from GetProperty), an ambiguous match, a getter
                    // that throws or a type mismatch all throw, and the empty catch skips just
                    // that property.
                    newType.GetProperty(prop.Name).SetValue(_newParent, prop.GetValue(_existing));
                }
                catch (Exception) { }
            }
            // Recursively recreate children
            var panel = _existing as StackPanel;
            if (panel != null)
            {
                foreach (var child in panel.StackedGadgets)
                {
                    var newChild = (GUIBase)Activator.CreateInstance(child.GetType());
                    _newParent.AddChildGadget(newChild);
                    RecursiveRecreateGadgets(child, newChild);
                }
            }
        }

        /// <summary>
        /// Makes a second clone of the stored copy, so every paste inserts its own instance and the
        /// stored copy can be pasted again.
        /// </summary>
        [PluginFunction("dndmaker_pastegadget", "", "Copy the selected gadget hierarchy")]
        public void PasteGadget()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_layoutGroups == null || m_editArea == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            if (m_copyGadget == null)
            {
                ShowPopUp("GMLVisualMaker_NoCopiedGadget");
                return;
            }
            var gadget = (GUIBase)Activator.CreateInstance(m_copyGadget.GetType());
            RecursiveRecreateGadgets(m_copyGadget, gadget);
            var dnd = gadget as IDnDGadgetBase;
            if (dnd == null)
            {
                ShowPopUp("GMLVisualMaker_NoCopiedGadget");
                return;
            }
            // GroupIndex is set to -1 on the pasted gadget instead of keeping the value copied
            // from the source.
            dnd.GroupIndex = -1;
            m_editArea.AddGadget(dnd, false);
        }

        [PluginFunction("dndmaker_previewnode", "", "Preview the current Drag and Drop node")]
        public void PreviewNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_editArea == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            if (CurrentAction == null)
            {
                ShowPopUp("GMLVisualMaker_NotEditingAction");
                return;
            }
            // The first callback stores the node built for the preview, and the second clears it.
            // EvaluateNode depends on the stored value.
            m_editArea.PreviewLayout((DnDNode _node) =>
            {
                m_previewNode = _node;
            },
            () =>
            {
                m_previewNode = null;
            });
        }

        [PluginFunction("dndmaker_evaluatenode", "", "Evaluate the current Drag and Drop node")]
        public void EvaluateNode()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_editArea == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            if (m_previewNode == null)
            {
                ShowPopUp("GMLVisualMaker_NotPreviewingAction");
                return;
            }
            // Converts the preview node to text through DnDManager and shows the result in a text
            // editor inside the "DnDMaker_EvaluationResult" window. If the layout yields no
            // Window, a popup is shown instead.
            DnDManager.SaveDocumentAsync(new List<DnDNode>() { m_previewNode }, null, (string _result) =>
            {
                var gadgets = Ide.WindowManager.CreateLayout("DnDMaker_EvaluationResult");
                if (gadgets == null || !gadgets.Any())
                {
                    ShowPopUp("GMLVisualMaker_NotPreviewingAction");
                    return;
                }
                var window = gadgets[0] as Window;
                if (window == null)
                {
                    ShowPopUp("GMLVisualMaker_NotPreviewingAction");
                    return;
                }
                var editorPanel = window.FindGadget<TextEditorPanel>("text", true);
                editorPanel.DocumentView = TextEditorManager.TheCodeEditor.CreateDocumentAndView(_result, TextEditorManager.DefaultEditorSettings, editorPanel);

                var closeButton = window.FindGadget<Button>("close");
                if (closeButton != null)
                {
                    // The Destroyed check keeps the button from closing a window that has already
                    // been destroyed.
                    closeButton.OnButtonClick.DoEveryTime(() =>
                    {
                        if (!window.Destroyed)
                        {
                            window.Close();
                        }
                    });
                }
                Ide.WindowManager.AddWindow(window);
                Ide.WindowManager.SetFocus(window, true, false);

            }, eDnDConversionFlags.None);
        }

        [PluginFunction("dndmaker_removegadget", "", "Remove the selected gadget")]
        public void RemoveGadget()
        {
            if (m_isMakingLibrary || !m_isLibrary || m_editArea == null)
            {
                ShowPopUp("GMLVisualMaker_MustMakeLibrary");
                return;
            }
            if (CurrentAction == null)
            {
                ShowPopUp("GMLVisualMaker_NotEditingAction");
                return;
            }
            // The groups tree and the panels change only when a gadget was actually removed. If
            // nothing was removed, they keep their current state.
            IDnDGadgetBase removed = m_editArea.RemoveSelectedGadget();
            if (removed != null)
            {
                m_layoutGroups.RemoveGadget(removed);
                m_propertiesPanel.Deselect();
                m_layoutPanel.Deselect();
            }
        }

        /// <summary>
        /// Walks the section tree recursively, building definitions. For a library "Lib" with
        /// section "Draw" containing section "Shapes" with action "Circle", Draw is added to the
        /// library with namespace "Lib", Shapes is added to Draw with "Lib.Draw", and Circle gets
        /// "Lib.Draw.Shapes". A duplicate name makes Dictionary.Add throw, and the caller's catch
        /// turns that into an error popup.
        /// </summary>
        void BuildDefinition(DnDActionLibrary _library, DnDActionSection _section, DnDMaker.DnD.ISectionOwner _owner, string _namespace)
        {
            foreach (var section in _owner.GetSections())
            {
                var sectiondef = new DnDActionSection(section.SectionName, _namespace, section.FeatureFlag);
                sectiondef.DisplayName = section.DisplayName;
                if (_section == null)
                    _library.Sections.Add(sectiondef.Name, sectiondef);
                else
                {
                    // A nested Sections dictionary is created only when a child section is first
                    // added.
                    if (_section.Sections == null)
                        _section.Sections = new Dictionary<string, DnDActionSection>();
                    _section.Sections.Add(sectiondef.Name, sectiondef);
                }
                var newspace = string.Format("{0}.{1}", _namespace, section.SectionName);
                foreach (var action in section.GetActions())
                {
                    var actiondef = new DnDActionDefinition(action.ActionName, newspace, action.DisplayName);
                    sectiondef.Actions.Add(actiondef.Name, actiondef);
                    // The action fills in its own definition after it has been registered in the
                    // section.
                    action.ToDefinition(actiondef);
                }
                BuildDefinition(_library, sectiondef, section, newspace);
            }
        }

        /// <summary>
        /// GML maps to "gml" and every other language maps to "js".
        /// </summary>
        public static string CodeLanguageToDefinitionName(CodeLang _lang)
        {
            if (_lang == CodeLang.GML)
                return "gml";
            return "js";
        }

        /// <summary>
        /// Any open popup is closed before a new one is made. If the layout returns null, no popup
        /// is shown. Both the destroy and close callbacks refocus the maker and clear m_popup.
        /// </summary>
        public void ShowPopUp(string _localisedText)
        {
            if (m_popup != null && !m_popup.Destroyed)
                m_popup.Close();
            var gadgets = Ide.WindowManager.CreateLayout("DnDMaker_PopUp");
            if (gadgets == null)
                return;
            m_popup = gadgets[0] as Window;
            if (m_popup == null)
                return;
            m_popup.OnDestroyed.DoEveryTime((_gadget) =>
            {
                Ide.WindowManager.SetFocus(m_makerWindow, true, false);
                m_popup = null;
            });
            m_popup.OnCloseBegin.DoEveryTime(() =>
            {
                Ide.WindowManager.SetFocus(m_makerWindow, true, false);
                m_popup = null;
            });
            var label = m_popup.FindGadget<Label>("popup_label");
            label.LocalisationCaption = _localisedText;
            Ide.WindowManager.AddWindow(m_popup);
            Ide.WindowManager.SetFocus(m_popup, true, false);
        }

        [PluginFunction("dndmaker_closepopup", "", "Close any open pop up window")]
        public void ClosePopUp()
        {
            // Does nothing when no popup is open. Otherwise the popup is closed and the field is
            // cleared here as well.
            if (m_popup == null || m_popup.Destroyed)
                return;
            m_popup.Close();
            m_popup = null;
        }

        /// <summary>
        /// Static, so it works without an instance. A result other than Yes or No runs neither
        /// callback, and a null callback is skipped.
        /// </summary>
        public static void ShowQuestion(string _localisedText, Action _onYes, Action _onNo)
        {
            ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _result) =>
            {
                if (_result == ConfirmDialog.eResult.Yes)
                {
                    if (_onYes != null)
                        _onYes();
                }
                else if (_result == ConfirmDialog.eResult.No)
                {
                    if (_onNo != null)
                        _onNo();
                }
            }, _localisedText, "GMLVisualMaker_DialogTitle");
        }

        /// <summary>
        /// The managed path: clears the active flag and unregisters the shortcuts.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer takes the unmanaged path, which only marks the instance as disposed.
        /// </summary>
        ~DnDMakerModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the managed path clears the static m_isActive and unregisters the maker's
        /// shortcuts; the finalizer path does not. m_disposed makes repeated calls do nothing.
        /// </summary>
        void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return;
            if (_alsoManaged)
            {
                m_isActive = false;
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
            }
            m_disposed = true;
        }
    }
}
