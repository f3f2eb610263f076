/*
 * Each test drives the action maker through Maker, which runs every string as a user input line
 * against a fresh host with its own cache folder. Results are then read back from the library
 * tree, the popup label, the screen text, or the JSON, layout and CSV files written under
 * cache/DnD_Cache/Libraries. Outline flattens tree_library into one string such as
 * "MyLib(Maths(Add))", so a single assertion covers the whole hierarchy and its order.
 * SavedLibraryWithSheets saves a library, writes two CSV sheets beside it and loads it again,
 * which is the starting point for the translation tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvdaRenStudio.GUI.Gadgets;
using Xunit;

namespace DnDMaker.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void TheNewLibraryShortcutOpensTheWizardThatMakesAnEmptyLibraryOfTheTypedName()
		{
			// "New Library" is the shortcut form of the command; an outline of just "MyLib", with
			// no parentheses, means the new root has no children.
			using var maker = new Maker().Do("New Library", "type textbox_name MyLib", "click button_confirm");
			Assert.Equal("MyLib", Outline(maker));
			Assert.DoesNotContain("#library_wizard", maker.Screen);
		}

		[Fact]
		public void TheWizardOpensOnceAbandonsAnEmptyNameAndOpensAgainAfterCancel()
		{
			// The command is given twice while the wizard is still open, and the regex count shows
			// that the second call does not stack another wizard.
			using var maker = new Maker().NewLibrary("Old").Do("dndmaker_newlibrary", "dndmaker_newlibrary");
			Assert.Single(Regex.Matches(maker.Screen, "#library_wizard"));
			// Confirming with the name box left empty closes the wizard without replacing the open
			// library "Old", which still accepts a new section afterwards.
			maker.Do("click button_confirm", "dndmaker_addsection", "edit Maths");
			Assert.Equal("Old(Maths)", Outline(maker));
			// After cancel, the command must open the wizard again, so cancelling does not leave
			// it blocked.
			maker.Do("dndmaker_newlibrary", "click button_cancel");
			Assert.DoesNotContain("#library_wizard", maker.Screen);
			Assert.Contains("#library_wizard", maker.Do("dndmaker_newlibrary").Screen);
		}

		[Fact]
		public void SectionsGoUnderTheClosestSectionAndNewActionsIntoTheSelectedSection()
		{
			// Trace: Maths goes under the root, and Trig under the selected Maths. "New" adds the
			// action Sin under Trig. A section added while Sin is selected goes to Trig, the
			// closest section, rather than under the action. Selecting Maths then puts Add after
			// Trig.
			using var maker = new Maker().NewLibrary().Do("dndmaker_addsection", "edit Maths", "dndmaker_addsection", "edit Trig",
				"New", "edit Sin", "dndmaker_addsection", "edit Deep", "select Maths", "dndmaker_newnode", "edit Add");
			Assert.Equal("MyLib(Maths(Trig(Sin,Deep),Add))", Outline(maker));
			Assert.Equal("Add *", maker.Find<TreeViewNode>("Add").Describe());
		}

		[Fact]
		public void RenameInPlaceRenamesActionAndSectionAndMakesTheLibraryNameFileSafe()
		{
			// Renaming the action that is being edited must update both the designer title
			// argument and the ActionName row.
			using var maker = new Maker().EditedAction().Do("dndmaker_renamesectionoraction", "edit Plus");
			Assert.Equal("Plus", maker.Find<Label>("label_designer_title").LocalisationArguments[0]);
			Assert.Equal("Plus", maker.Find<TextBox>("ActionName").Text);
			// The section is renamed through the "Rename" shortcut. The library name "New/Lib" is
			// saved as NewLib.json, with the slash dropped from the file name.
			maker.Do("select Maths", "Rename", "edit Algebra", "select MyLib", "dndmaker_renamesectionoraction", "edit New/Lib", "dndmaker_savelibrary");
			// The search covers all subfolders and Assert.Single requires exactly one JSON file,
			// so no file under the old name MyLib is left behind.
			var saved = Directory.GetFiles(Lib(maker), "*.json", SearchOption.AllDirectories);
			Assert.Equal("NewLib.json", Path.GetFileName(Assert.Single(saved)));
			var json = Json(saved[0]);
			// The saved JSON nests Sections, then the section name, then Actions, then the action
			// name, so the renamed keys appear here as Algebra and Plus.
			Assert.Equal("Plus", json.GetProperty("Sections").GetProperty("Algebra").GetProperty("Actions").GetProperty("Plus").GetProperty("Name").GetString());
		}

		[Fact]
		public void RemoveTakesTheSelectedNodesAndTheirEditedActionAwayButRefusesTheLibraryRoot()
		{
			// Removing the root must only raise a popup and leave the tree unchanged.
			using var maker = new Maker().EditedAction().Do("select MyLib", "dndmaker_removesectionoraction");
			Assert.Equal("GMLVisualMaker_CannotDeleteLibrary", Popup(maker));
			Assert.Equal("MyLib(Maths(Add))", Outline(maker));
			// The popup is closed first. Removing Maths takes its action Add with it, and the
			// absence of "row " shows that the edited action's rows are cleared too.
			maker.Do("dndmaker_closepopup", "select Maths", "dndmaker_removesectionoraction");
			Assert.Equal("MyLib", Outline(maker));
			Assert.DoesNotContain("row ", maker.Screen);
		}

		[Fact]
		public void EditingAnotherActionOfTheSectionAfterRemovingTheEditedOneShowsTheSectionRowAgain()
		{
			// Trace: Sub is created, edited and removed while being edited. Editing Add afterwards
			// must rebuild the section row, whose DisplayName defaults to GMStdCatDefault.
			using var maker = new Maker().EditedAction().Do("dndmaker_newnode", "edit Sub", "dndmaker_editnode", "dndmaker_removesectionoraction",
				"select Add", "dndmaker_editnode");
			Assert.Equal("GMStdCatDefault", maker.Find<TextBox>("DisplayName").Text);
		}

		[Fact]
		public void ANodeDroppedOntoAnActionIsPutBackWithAPopup()
		{
			// "move Sub Add" drops Sub onto the action Add, which is refused, so Sub stays as a
			// sibling after Add.
			using var maker = new Maker().EditedAction().Do("dndmaker_newnode", "edit Sub", "move Sub Add");
			Assert.Equal("GMLVisualMaker_CantParentAction", Popup(maker));
			Assert.Equal("MyLib(Maths(Add,Sub))", Outline(maker));
		}

		[Fact]
		public void EditingAnActionByDoubleClickOrEnterShowsItsTitleSectionRowAndRows()
		{
			// With two actions in Maths, a double click edits Add; later, selecting Sub and
			// pressing Enter switches the editor to Sub.
			using var maker = new Maker().NewLibrary().Do("dndmaker_addsection", "edit Maths", "dndmaker_newnode", "edit Add",
				"dndmaker_newnode", "edit Sub", "doubleclick Add");
			Assert.Equal("Add", maker.Find<Label>("label_designer_title").LocalisationArguments[0]);
			Assert.Equal("Add", maker.Find<TextBox>("ActionName").Text);
			Assert.Equal("GMStdCatDefault", maker.Find<TextBox>("DisplayName").Text);
			maker.Do("select Sub", "Enter");
			Assert.Equal("Sub", maker.Find<Label>("label_designer_title").LocalisationArguments[0]);
			Assert.Equal("Sub", maker.Find<TextBox>("ActionName").Text);
		}

		[Fact]
		public void TypingIntoEachKindOfRowAndTheCodeChangesTheSavedAction()
		{
			// One click on ShowStory is expected to leave it false in the saved file. The typed
			// Version is stored as the number 2.5, and the code box text lands under
			// Codes.gml.Entry.
			using var maker = new Maker().EditedAction().Do("type Description hello", "type Version 2.5", "type ActionType ACTIONTYPE_QUESTION",
				"type ActionProperties RELATIVE, NOT", "click ShowStory", "type DisplayName Maths stuff", "type textbox_code x = 1;", "dndmaker_savelibrary");
			// The library is saved inside a folder of its own name, as MyLib/MyLib.json.
			var section = Json(Lib(maker, "MyLib", "MyLib.json")).GetProperty("Sections").GetProperty("Maths");
			Assert.Equal("Maths stuff", section.GetProperty("DisplayName").GetString());
			var action = section.GetProperty("Actions").GetProperty("Add");
			Assert.Equal("hello", action.GetProperty("Description").GetString());
			Assert.Equal(2.5, action.GetProperty("Version").GetDouble());
			Assert.Equal("ACTIONTYPE_QUESTION", action.GetProperty("ActionType").GetString());
			Assert.Equal("RELATIVE, NOT", action.GetProperty("ActionProperties").GetString());
			Assert.False(action.GetProperty("ShowStory").GetBoolean());
			Assert.Equal("x = 1;", action.GetProperty("Codes").GetProperty("gml").GetProperty("Entry").GetString());
		}

		[Fact]
		public void SavingWritesTheLibraryAndTheSavedLayoutUnderTheCacheFolder()
		{
			// An Expression argument is dropped onto the preview at (100, 80) and tagged "a". The
			// node is then saved, so the library save also writes Layouts/layout.xml.
			using var maker = new Maker().EditedAction().Do("drop tree_arguments/Expression preview_panel 100 80", "type TagName a", "dndmaker_savenode", "dndmaker_savelibrary");
			var layoutName = Json(Lib(maker, "MyLib", "MyLib.json")).GetProperty("Sections").GetProperty("Maths").GetProperty("Actions").GetProperty("Add").GetProperty("LayoutName").GetString();
			var layouts = File.ReadAllText(Lib(maker, "MyLib", "Layouts", "layout.xml"));
			// The action's LayoutName in the JSON must match a layout_name attribute in
			// layout.xml; that match is what ties an action to its layout.
			Assert.Contains("layout_name=\"" + layoutName + "\"", layouts);
			Assert.Contains("TagName=\"a\"", layouts);
			Assert.DoesNotContain("#popup", maker.Screen);
		}

		[Fact]
		public void SavingTwoActionsOfOneNameInOneSectionShowsSaveError()
		{
			// A second action also named Add is made in Maths, and saving the library with two
			// actions of that name must show SaveError.
			using var maker = new Maker().EditedAction().Do("dndmaker_newnode", "edit Add", "dndmaker_savelibrary");
			Assert.Equal("GMLVisualMaker_SaveError", Popup(maker));
		}

		[Fact]
		public void LoadAsksFirstThenNoBringsBackTheSavedSectionsActionsCodeAndLayouts()
		{
			// Description is changed to "bye" after the save, so loading finds unsaved changes and
			// asks first.
			using var maker = new Maker().EditedAction().Do("drop tree_arguments/Expression preview_panel 100 80", "type TagName a",
				"type Description hello", "type textbox_code x = 1;", "dndmaker_savelibrary", "type Description bye", "dndmaker_loadlibrary");
			Assert.Contains("? GMLVisualMaker_UnsavedLibrary", maker.Screen);
			// Answering "no" discards "bye" without saving; the answer line then supplies the file
			// to open, and Add is opened for editing so its rows can be checked.
			maker.Do("no", "answer " + Lib(maker, "MyLib", "MyLib.json"), "select Add", "dndmaker_editnode");
			Assert.Equal("MyLib(Maths(Add))", Outline(maker));
			Assert.Equal("hello", maker.Find<TextBox>("Description").Text);
			// The screen shows the code box text between << and >>, so this checks the restored
			// code exactly.
			Assert.Contains("<<x = 1;>>", maker.Screen);
			Assert.DoesNotContain("#popup", maker.Screen);
			// The saved layout is restored as an expression input tagged "a".
			Assert.Contains("DnDExpressionInput a", maker.Screen);
		}

		[Fact]
		public void AnsweringYesBeforeLoadSavesTheOpenLibraryThenOpensTheFileDialog()
		{
			// Answering "yes" must save MyLib.json before the open-file question replaces the
			// unsaved-library question.
			using var maker = new Maker().NewLibrary().Do("dndmaker_loadlibrary", "yes");
			Assert.True(File.Exists(Lib(maker, "MyLib", "MyLib.json")));
			Assert.Contains("? open file", maker.Screen);
			Assert.DoesNotContain("? GMLVisualMaker_UnsavedLibrary", maker.Screen);
		}

		[Fact]
		public void LoadingABrokenOrMissingFileShowsOpenFailed()
		{
			using var maker = new Maker();
			// bad.json holds invalid JSON and none.json is never created, so the loop covers a
			// parse failure and a missing file.
			File.WriteAllText(Path.Combine(maker.Folder, "bad.json"), "{ not json");
			foreach (var file in new[] { "bad.json", "none.json" })
			{
				// closepopup dismisses the failure from the previous pass; on the first pass it
				// runs with no popup open.
				maker.Do("dndmaker_closepopup", "dndmaker_loadlibrary", "answer " + Path.Combine(maker.Folder, file));
				Assert.Equal("GMLVisualMaker_OpenFailed", Popup(maker));
			}
		}

		[Fact]
		public void ExportAsksToSaveTheEditedLayoutThenWritesToTheChosenFolderAndSaysSaveComplete()
		{
			// The layout is changed but not saved with savenode, so export first asks whether to
			// save it.
			using var maker = new Maker().EditedAction().Do("drop tree_arguments/Expression preview_panel 100 80", "type TagName a", "dndmaker_exportlibrary");
			Assert.Contains("? GMLVisualMaker_UnsavedChanges", maker.Screen);
			var folder = Path.Combine(maker.Folder, "out");
			// After "yes", the folder answer receives MyLib.json directly, not inside a MyLib
			// subfolder, plus Layouts/layout.xml with the saved tag.
			maker.Do("yes", "answer " + folder);
			Assert.True(File.Exists(Path.Combine(folder, "MyLib.json")));
			Assert.Contains("TagName=\"a\"", File.ReadAllText(Path.Combine(folder, "Layouts", "layout.xml")));
			Assert.Equal("GMLVisualMaker_SaveComplete", Popup(maker));
		}

		[Fact]
		public void EachSheetOfALoadedLibraryOpensAsATableWhoseEditedCellIsSaved()
		{
			// Sheet names come from the CSV file names, and they are sorted before comparing
			// because the menu order is not fixed by this test.
			using var maker = SavedLibraryWithSheets();
			var entries = Sheets(maker);
			Assert.Equal(new[] { "de", "fr" }, entries.OrderBy(_e => _e));
			// MenuEntry#n counts from 1, hence the +1 on the zero-based IndexOf.
			maker.Do("click menu_translations/MenuEntry#" + (entries.IndexOf("fr") + 1));
			Assert.Contains("Translation: fr", maker.Screen);
			// The second cell of the table shows the CSV field "Add ""it""" with its doubled
			// quotes read back as single ones.
			Assert.Equal("Add \"it\"", maker.Find<TextBox>("TableGadget/TextBox#2").Text);
			// After the edit is applied and saved, the expected fr row has "Plus" in both its
			// second and third fields.
			maker.Do("type TableGadget/TextBox#2 Plus", "click Button", "Save");
			Assert.Equal("Add,\"Plus\",\"Plus\",,desc", File.ReadAllText(Lib(maker, "MyLib", "Languages", "Source", "fr.csv")).Trim());
			// de.csv must come back unchanged; Trim removes the newline the helper wrote after
			// Sheet.
			Assert.Equal(Sheet, File.ReadAllText(Lib(maker, "MyLib", "Languages", "Source", "de.csv")).Trim());
		}

		[Fact]
		public void LoadingTheLibraryAgainListsEachSheetOnce()
		{
			using var maker = SavedLibraryWithSheets();
			// Loading the same library a second time must still list two entries, not four.
			maker.Do("dndmaker_loadlibrary", "no", "answer " + Lib(maker, "MyLib", "MyLib.json"));
			Assert.Equal(new[] { "de", "fr" }, Sheets(maker).OrderBy(_e => _e));
		}

		[Fact]
		public void CommandsNeedingALibraryShowOneMustMakeLibraryPopupThatClosePopupCloses()
		{
			using var maker = new Maker();
			// No library exists yet, and no popup is closed between commands, so the single
			// "#popup " match shows that popups replace each other rather than stacking.
			foreach (var command in new[] { "dndmaker_addsection", "dndmaker_newnode", "dndmaker_editnode", "dndmaker_renamesectionoraction",
				"dndmaker_removesectionoraction", "dndmaker_savenode", "dndmaker_savelibrary", "dndmaker_exportlibrary" })
			{
				maker.Do(command);
				Assert.Equal("GMLVisualMaker_MustMakeLibrary", Popup(maker));
				Assert.Single(Regex.Matches(maker.Screen, "#popup "));
			}
			maker.Do("dndmaker_closepopup");
			Assert.DoesNotContain("#popup", maker.Screen);
			// With a library made but the wizard open again, adding a section still reports
			// MustMakeLibrary.
			maker.NewLibrary().Do("dndmaker_newlibrary", "dndmaker_addsection");
			Assert.Equal("GMLVisualMaker_MustMakeLibrary", Popup(maker));
		}

		/// <summary>
		/// MyLib with Maths/Add saved, two sheets put beside it, then loaded again.
		/// </summary>
		private static Maker SavedLibraryWithSheets()
		{
			var maker = new Maker().EditedAction().Do("dndmaker_savelibrary");
			// The sheets go in Languages/Source beside MyLib.json, which is where the tests later
			// read the edited fr.csv.
			Directory.CreateDirectory(Lib(maker, "MyLib", "Languages", "Source"));
			foreach (var sheet in new[] { "fr", "de" })
				File.WriteAllText(Lib(maker, "MyLib", "Languages", "Source", sheet + ".csv"), Sheet + "\n");
			// "no" skips the save question, which appears because loading is asked for while a
			// library is already open.
			return maker.Do("dndmaker_loadlibrary", "no", "answer " + Lib(maker, "MyLib", "MyLib.json"));
		}

		/// <summary>
		/// A five-field row: a key, two quoted texts using doubled quotes, an empty fourth field
		/// and "desc".
		/// </summary>
		private const string Sheet = "Add,\"Add \"\"it\"\"\",\"Ajoute \"\"le\"\"\",,desc";

		/// <summary>
		/// The loaded sheets are read from the captions of the menu entries under
		/// menu_translations.
		/// </summary>
		private static List<string> Sheets(Maker _maker) =>
			_maker.Find<MenuBarEntry>("menu_translations").ContextMenu.ChildGadgets.OfType<MenuEntry>().Select(_e => _e.Caption).ToList();

		/// <summary>
		/// Example: Lib(maker, "MyLib", "MyLib.json") gives
		/// Folder/cache/DnD_Cache/Libraries/MyLib/MyLib.json.
		/// </summary>
		private static string Lib(Maker _maker, params string[] _parts) =>
			Path.Combine(new[] { _maker.Folder, "cache", "DnD_Cache", "Libraries" }.Concat(_parts).ToArray());

		private static JsonElement Json(string _file) => JsonDocument.Parse(File.ReadAllText(_file)).RootElement;

		private static string Popup(Maker _maker) => _maker.Find<Label>("popup_label").LocalisationCaption;

		private static string Outline(Maker _maker) => string.Join(",", _maker.Find<TreeView>("tree_library").Nodes.Select(Outline));

		/// <summary>
		/// Recursive: a node with no children yields its caption alone; otherwise its children are
		/// joined in parentheses, as in Maths(Trig(Sin,Deep),Add).
		/// </summary>
		private static string Outline(TreeViewNode _node) => _node.Caption + (_node.Nodes.Count == 0 ? "" : "(" + string.Join(",", _node.Nodes.Select(Outline)) + ")");
	}
}
