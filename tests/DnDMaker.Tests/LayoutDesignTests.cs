/*
 * Drives the DnD maker through a Maker built on an edited action, using text commands (drop, mouse
 * events, typing into rows, tree moves, menu commands). Each test then checks gadgets found by
 * path and the text of Screen. Positions share one frame: a point in preview_panel minus 50 on
 * each axis gives Left and Top in the edit area's root. Tests check selection, dragging, handle
 * resizing, reparenting into stack panels, copy/cut/paste, removal, and the unsaved-changes
 * question before New node and Export library.
 */
using System.IO;
using System.Linq;
using EvdaRenStudio.DnD.Arguments;
using EvdaRenStudio.DnD.Gadgets;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using Xunit;

namespace DnDMaker.Tests
{
	public class LayoutDesignTests
	{
		// Left 50, Top 30 of the edit area's root; an argument is 200x24.
		const string DropA = "drop tree_arguments/Expression preview_panel 100 80";
		// Left 50, Top 100.
		const string DropB = "drop tree_arguments/Boolean preview_panel 100 150";
		/// <summary>
		/// The quotes keep "Stack Panel" as one argument even though it holds a space; it lands at
		/// the same point as DropA.
		/// </summary>
		const string DropPanel = "drop \"tree_gadgets/Stack Panel\" preview_panel 100 80";
		/// <summary>
		/// The screen text of the unsaved-changes question; the tests answer it with "yes" or "no".
		/// </summary>
		const string Unsaved = "? GMLVisualMaker_UnsavedChanges";

		/// <summary>
		/// Leaves Expression "a" at Left 50, Top 30 and Boolean "b" at Left 50, Top 100. The
		/// Boolean was dropped last.
		/// </summary>
		static Maker TwoArguments() => new Maker().EditedAction().Do(DropA, "type TagName a", DropB, "type TagName b");

		static void Place(GUIBase _g, float _left, float _top, float _width, float _height)
		{
			// Comparing all four values as one tuple makes a failure show the whole area at once.
			var area = _g.GetArea();
			Assert.Equal((_left, _top, _width, _height), (area.x, area.y, area.w, area.h));
		}

		/// <summary>Exports the library to a new folder and gives its layout.xml.</summary>
		static string Export(Maker _maker, string _folder)
		{
			// Kept under the maker's folder so each export goes to its own new directory.
			var folder = Path.Combine(_maker.Folder, _folder);
			Directory.CreateDirectory(folder);
			// Answers the folder question that dndmaker_exportlibrary leaves open; the caller must
			// have run that command first.
			_maker.Do("answer " + folder);
			return File.ReadAllText(Path.Combine(folder, "Layouts", "layout.xml"));
		}

		[Fact]
		public void DroppingAnArgumentAddsItSelectedWithItsRows()
		{
			// The drop at 100,80 minus the 50,50 offset gives Left 50, Top 30.
			using var maker = new Maker().EditedAction().Do(DropA);
			var gadget = maker.Find<DnDExpressionInput>("preview_panel/DnDExpressionInput");
			Assert.Equal((50f, 30f), (gadget.Left.value, gadget.Top.value));
			var screen = maker.Screen;
			foreach (var shown in new[] { "- Expression:  *", "row TagName: []", "row Left: [50]", "row Top: [30]", "row Height: [24]" })
				Assert.Contains(shown, screen);
		}

		[Fact]
		public void MouseDownSelectsADragMovesItUpRefreshesTheRowsAndEmptySpaceDeselects()
		{
			// a spans 100..300 by 80..104 in preview_panel, so 150,90 hits it. The move of +10,+5
			// gives Left 60, Top 35 before the mouse is released.
			using var maker = TwoArguments().Do("mousedown preview_panel 150 90", "mousemove preview_panel 160 95");
			Assert.Contains("- Expression: a *", maker.Screen);
			var a = maker.Find<DnDExpressionInput>("DnDExpressionInput");
			Assert.Equal((60f, 35f), (a.Left.value, a.Top.value));
			maker.Do("mouseup preview_panel 160 95");
			// The property rows show the new Left only after mouseup.
			Assert.Contains("row Left: [60]", maker.Screen);
			// 400,300 is outside both arguments, so this clears the selection and its rows.
			maker.Do("mousedown preview_panel 400 300");
			Assert.Empty(maker.Find<TreeView>("tree_groups").SelectedNodes);
			Assert.DoesNotContain("row Left", maker.Screen);
			Assert.DoesNotContain("row TagName", maker.Screen);
		}

		[Fact]
		public void DraggingTheBottomRightHandleResizesButNeverBelowTheMinimumSize()
		{
			// The handle sits on the corner at 300,104 of preview_panel.
			using var maker = new Maker().EditedAction().Do(DropA, "mousedown preview_panel 300 104", "mousemove preview_panel 320 114");
			var gadget = maker.Find<DnDExpressionInput>("DnDExpressionInput");
			// The corner moves by +20,+10, so 200x24 becomes 220x34 while Left and Top stay 50,30.
			Place(gadget, 50, 30, 220, 34);
			maker.Do("mousemove preview_panel 60 60", "mouseup preview_panel 60 60");
			// Dragging back to 60,60 would give a negative size; the test only requires at least
			// 10 on each side.
			Assert.True(gadget.Width.value >= 10 && gadget.Height.value >= 10, "shrunk to " + gadget.Width + "x" + gadget.Height);
			Assert.Contains("row Width: [" + gadget.Width + "]", maker.Screen);
		}

		[Fact]
		public void DraggingTheTopLeftHandleKeepsTheOppositeCorner()
		{
			// 100,80 is a's top-left corner. Moving by -10,-5 gives Left 40, Top 25, and the size
			// grows to 210x29, so right and bottom stay at 250 and 54.
			using var maker = new Maker().EditedAction().Do(DropA, "mousedown preview_panel 100 80", "mousemove preview_panel 90 75");
			Place(maker.Find<DnDExpressionInput>("DnDExpressionInput"), 40, 25, 210, 29);
		}

		[Fact]
		public void DraggingTheTopLeftHandleOfAGadgetWithoutLeftAndTopStartsThemAtZero()
		{
			// Clearing Left and Top puts a at the root's origin, which is 50,50 in preview_panel.
			// The +5,+6 move gives 5,6, and the size shrinks to 195x18.
			using var maker = new Maker().EditedAction().Do(DropA, "type Left", "type Top", "mousedown preview_panel 50 50", "mousemove preview_panel 55 56");
			Place(maker.Find<DnDExpressionInput>("DnDExpressionInput"), 5, 6, 195, 18);
		}

		[Fact]
		public void AClickBesideTheSelectedGadgetsHandlesSelectsTheGadgetUnderIt()
		{
			// b at Left 50, Top 90 is selected; its top handles reach into a.
			using var maker = new Maker().EditedAction().Do(DropA, "type TagName a", "drop tree_arguments/Boolean preview_panel 100 140",
				"mousedown preview_panel 150 90", "mousemove preview_panel 160 95");
			Assert.Contains("- Expression: a *", maker.Screen);
			// The drag must move only a; b keeps Top 90.
			var (a, b) = (maker.Find("DnDExpressionInput"), maker.Find("DnDBooleanInput"));
			Assert.Equal((60f, 35f, 90f), (a.Left.value, a.Top.value, b.Top.value));
		}

		[Fact]
		public void ALayoutOfSeveralGadgetsIsEditedAgainAsItsGadgets()
		{
			// Saves Add, makes node Sub, then reopens Add, which rebuilds its saved layout as
			// separate gadgets again.
			using var maker = TwoArguments().Do("dndmaker_savenode", "select Maths", "dndmaker_newnode", "edit Sub", "select Add", "dndmaker_editnode");
			Assert.Contains("- Boolean: b", maker.Screen);
			maker.Do("mousedown preview_panel 150 90", "mousemove preview_panel 160 95", "mouseup preview_panel 160 95");
			Assert.Contains("- Expression: a *", maker.Screen);
			Assert.Equal((60f, 35f), (maker.Find("DnDExpressionInput").Left.value, maker.Find("DnDExpressionInput").Top.value));
			// The second round trip must still give a single root under preview_panel holding just
			// the two arguments. It must not nest a root inside a root.
			maker.Do("dndmaker_savenode", "select Sub", "dndmaker_editnode", "select Add", "dndmaker_editnode");
			var root = maker.Find("DnDExpressionInput").parent;
			Assert.Same(maker.Find("preview_panel"), root.parent);
			Assert.Equal(2, root.ChildGadgets.Count);
		}

		[Fact]
		public void TypingIntoRowsRenamesTheTagInTheGroupsAndMovesTheGadget()
		{
			// Changing TagName also renames a's node in tree_groups.
			using var maker = new Maker().EditedAction().Do(DropA, "type TagName a", "type Left 40");
			Assert.Contains("- Expression: a *", maker.Screen);
			Assert.Equal(40f, maker.Find<DnDExpressionInput>("DnDExpressionInput").Left.value);
		}

		[Fact]
		public void SelectingAGroupsNodeSelectsItsGadgetInTheEditArea()
		{
			using var maker = TwoArguments().Do("select \"Expression: a\"");
			Assert.Contains("row TagName: [a]", maker.Screen);
			maker.Do("dndmaker_removegadget");
			Assert.DoesNotContain("DnDExpressionInput", maker.Screen);
			Assert.Contains("DnDBooleanInput", maker.Screen);
		}

		[Fact]
		public void DroppingAGadgetsNodeIntoAStackPanelsNodeReparentsIt()
		{
			using var maker = new Maker().EditedAction().Do(DropA, "type TagName a", "drop \"tree_gadgets/Stack Panel\" preview_panel 100 150",
				"move \"Expression: a\" \"tree_groups/Stack Panel\"");
			var panel = maker.Find<DnDStackPanel>("DnDStackPanel");
			var a = Assert.Single(panel.ChildGadgets);
			// Once stacked, a's Left and Top are expected to be 0,0.
			Assert.Equal((0f, 0f), (a.Left.value, a.Top.value));
			Assert.Equal("Expression: a", Assert.Single(maker.Find<TreeViewNode>("tree_groups/Stack Panel").Nodes).Caption);
		}

		[Fact]
		public void DroppingAGadgetsNodeOntoANodeThatIsNoStackPanelIsUndone()
		{
			using var maker = TwoArguments().Do("move \"Expression: a\" \"Boolean: b\"");
			Assert.Contains("GMLVisualMaker_CantParentGadget", maker.Screen);
			Assert.Empty(maker.Find<TreeViewNode>("Boolean: b").Nodes);
			// a stays directly under the ScrollPanel root, and b's node gets no child.
			Assert.IsType<ScrollPanel>(maker.Find<DnDExpressionInput>("DnDExpressionInput").parent);
		}

		[Fact]
		public void DroppingWhileAStackPanelIsSelectedStacksTheGadgetAndAClickThereSelectsIt()
		{
			// The Stack Panel is still selected when DropA happens, so a is stacked into it and
			// not placed on the root.
			using var maker = new Maker().EditedAction().Do(DropPanel, DropA, "type TagName a");
			var a = maker.Find<DnDExpressionInput>("DnDExpressionInput");
			Assert.IsType<DnDStackPanel>(a.parent);
			// The click lands inside the stack panel at a's stacked place; it must select a, not
			// the panel.
			maker.Do("select \"tree_groups/Stack Panel\"", "mousedown preview_panel 200 90");
			Assert.Contains("- Expression: a *", maker.Screen);
		}

		[Fact]
		public void CopyAndPasteMakeAnIndependentCopyOfAStackPanelWithItsChildren()
		{
			using var maker = new Maker().EditedAction().Do(DropPanel, DropA, "type TagName a", "select \"tree_groups/Stack Panel\"",
				"dndmaker_copygadget", "mousedown preview_panel 400 300", "dndmaker_pastegadget", "type Left 40");
			var (original, copy) = (maker.Find<DnDStackPanel>("DnDStackPanel"), maker.Find<DnDStackPanel>("DnDStackPanel#2"));
			Assert.Equal((50f, 40f), (original.Left.value, copy.Left.value));
			var child = Assert.IsType<DnDExpressionInput>(Assert.Single(copy.ChildGadgets));
			// The copy's child must be a new object with the same TagName.
			Assert.NotSame(original.ChildGadgets[0], child);
			Assert.Equal("a", child.TagName);
			Assert.Equal("Expression: a", Assert.Single(maker.Find<TreeViewNode>("tree_groups/Stack Panel#2").Nodes).Caption);
		}

		[Fact]
		public void CutRemovesTheGadgetAndPasteBringsItBack()
		{
			using var maker = new Maker().EditedAction().Do(DropA, "type TagName a", "Cut");
			Assert.DoesNotContain("DnDExpressionInput", maker.Screen);
			Assert.DoesNotContain("Expression: a", maker.Screen);
			maker.Do("Paste");
			Assert.Contains("- Expression: a *", maker.Screen);
			// Paste puts the gadget back at its old place and size.
			Place(maker.Find<DnDExpressionInput>("DnDExpressionInput"), 50, 30, 200, 24);
		}

		[Fact]
		public void CopyWithNothingSelectedAndPasteWithNothingCopiedSaySo()
		{
			using var maker = new Maker().EditedAction().Do("dndmaker_pastegadget");
			Assert.Contains("popup_label GMLVisualMaker_NoCopiedGadget", maker.Screen);
			maker.Do("dndmaker_copygadget");
			Assert.Contains("popup_label GMLVisualMaker_NoSelectedGadget", maker.Screen);
		}

		[Fact]
		public void RemoveGadgetRemovesTheGadgetAndItsNodeButNeverTheRoot()
		{
			// Delete removes b, the selected gadget.
			using var maker = TwoArguments().Do("Delete");
			Assert.DoesNotContain("DnDBooleanInput", maker.Screen);
			Assert.DoesNotContain("Boolean: b", maker.Screen);
			// The click selects a and Backspace removes it. The final removegadget has nothing
			// left but the root, which must survive.
			maker.Do("mousedown preview_panel 150 90", "Backspace", "dndmaker_removegadget");
			var root = Assert.IsType<ScrollPanel>(Assert.Single(maker.Find("preview_panel").ChildGadgets));
			Assert.Empty(root.ChildGadgets);
			Assert.DoesNotContain("Expression: a", maker.Screen);
		}

		[Fact]
		public void NewNodeAsksAboutUnsavedChangesYesSavesThemNoDropsThem()
		{
			using var maker = new Maker().EditedAction().Do(DropA, "dndmaker_newnode");
			Assert.Contains(Unsaved, maker.Screen);
			// "yes" saves a into Add before Sub is made. "no" drops b from Sub before Mul is made.
			maker.Do("yes", "edit Sub", DropB, "dndmaker_newnode", "no", "edit Mul");
			Assert.Contains("- Mul *", maker.Screen);
			maker.Do("dndmaker_exportlibrary");
			// Only saved work reaches the exported layout.
			var layout = Export(maker, "out");
			Assert.Contains("DnDExpressionInput", layout);
			Assert.DoesNotContain("DnDBooleanInput", layout);
		}

		[Fact]
		public void ExportLibraryAsksAboutUnsavedChangesYesSavesThemNoDropsThem()
		{
			using var maker = new Maker().EditedAction().Do(DropA, "dndmaker_exportlibrary");
			Assert.Contains(Unsaved, maker.Screen);
			maker.Do("yes");
			Assert.Contains("DnDExpressionInput", Export(maker, "yes"));
			// "no" throws b away before the export runs, so b never reaches the "no" folder.
			maker.Do(DropB, "dndmaker_exportlibrary", "no");
			Assert.DoesNotContain("DnDBooleanInput", Export(maker, "no"));
		}

	}
}
