/*
 * Tests the layout wizard: rows describing an action's arguments are entered, reordered or
 * removed. Generate turns them into gadgets inside a stack panel in preview_panel. The rows are
 * kept with the action, so reopening the wizard, Regenerate and Regenerate all rebuild from them;
 * for an action named Execute_Code, Regenerate shows GMLVisualMaker_CantRegenerateAction instead.
 */
using System.IO;
using System.Linq;
using EvdaRenStudio.DnD.Arguments;
using EvdaRenStudio.DnD.Gadgets;
using EvdaRenStudio.GUI.Gadgets;
using Xunit;

namespace DnDMaker.Tests
{
	public class LayoutWizardTests
	{
		/// <summary>
		/// Opens the wizard on the edited action and fills two rows: "Value" with expression x
		/// that can be relative, then a boolean tagged flag.
		/// </summary>
		private static Maker TwoRows(Maker _maker) => _maker.Do(
			"dndmaker_layoutwizard",
			"click btn_addarg", "select arg_type Expression", "type arg_caption Value", "type TagName x", "click arg_isrelative",
			"click btn_addarg", "select arg_type#2 Boolean", "type TagName#2 flag");

		/// <summary>
		/// Lists the generated stack panel's children as "Type:tag", or "Type:caption" for labels,
		/// so one array compares order and content.
		/// </summary>
		private static string[] Layout(Maker _maker) =>
			_maker.Find<DnDStackPanel>("preview_panel/DnDStackPanel").ChildGadgets.Select(_g => _g.GetType().Name + ":" + ((_g as DnDArgument)?.TagName ?? (_g as Label)?.Caption)).ToArray();

		[Fact]
		public void GenerateBuildsTheLayoutFromTheRowsAndReopeningShowsThem()
		{
			using var maker = TwoRows(new Maker().EditedAction());
			maker.Do("click btn_generate", "dndmaker_savenode", "dndmaker_savelibrary");

			// Four gadgets come from two rows: a label from the caption, the expression, an
			// is-relative gadget tagged "relative" from the checkbox, then the boolean.
			Assert.Equal(new[] { "DnDLabel:Value", "DnDExpressionInput:x", "DnDIsRelative:relative", "DnDBooleanInput:flag" }, Layout(maker));
			var saved = File.ReadAllText(Path.Combine(maker.Folder, "cache", "DnD_Cache", "Libraries", "MyLib", "Layouts", "layout.xml"));
			Assert.Contains("TagName=\"flag\"", saved);

			maker.Do("click layout_wizard/btn_addarg");
			Assert.Equal(3, maker.Find<StackPanel>("stack_args").ChildGadgets.Count);
			// Closing without Generate drops the third row just added; reopening shows the two
			// stored rows.
			maker.Do("close layout_wizard", "dndmaker_layoutwizard");
			Assert.Equal("Value", maker.Find<TextBox>("arg_caption").Text);
			Assert.True(maker.Find<CheckBox>("arg_isrelative").Checked);
			Assert.Equal("[flag]", maker.Find("TagName#2").Describe());
			Assert.Equal(2, maker.Find<StackPanel>("stack_args").ChildGadgets.Count);
		}

		[Fact]
		public void RowsMoveAndAreRemovedAndTheTempFlagGoesOntoTheExpression()
		{
			using var maker = TwoRows(new Maker().EditedAction());
			// The moves end with Value back before flag, so only the temp flag changes the result.
			maker.Do("click btn_movedown", "click btn_movedown", "click btn_moveup#1", "click arg_istemp#1", "click btn_generate");
			Assert.Equal(new[] { "DnDLabel:Value", "DnDExpressionInput:x", "DnDIsRelative:relative", "DnDBooleanInput:flag" }, Layout(maker));
			Assert.True(maker.Find<DnDExpressionInput>("preview_panel/DnDExpressionInput").IsTemp);

			// Only the flag row is left to generate.
			maker.Do("click btn_moveup#2", "click btn_remove#2", "click btn_generate");
			Assert.Equal(new[] { "DnDBooleanInput:flag" }, Layout(maker));
		}

		[Fact]
		public void RegenerateRebuildsTheCurrentLayoutExceptForExecuteCode()
		{
			using var maker = TwoRows(new Maker().EditedAction());
			// The Label is removed from the layout, yet Regenerate rebuilds all four gadgets from
			// the stored rows without opening the wizard.
			maker.Do("click btn_generate", "select tree_groups/Label", "dndmaker_removegadget", "dndmaker_regeneratelayout");
			Assert.Equal(4, Layout(maker).Length);
			Assert.DoesNotContain("#layout_wizard", maker.Screen);

			maker.Do("type ActionName Execute_Code", "dndmaker_regeneratelayout");
			Assert.Contains("GMLVisualMaker_CantRegenerateAction", maker.Screen);
		}

		[Fact]
		public void RegenerateWithoutAnEditedActionSaysSo()
		{
			using var maker = new Maker().NewLibrary().Do("dndmaker_regeneratelayout");
			Assert.Contains("popup_label GMLVisualMaker_NotEditingAction", maker.Screen);
		}

		[Fact]
		public void RegenerateAllRebuildsAndSavesEveryActionWithStoredRows()
		{
			using var maker = TwoRows(new Maker().EditedAction("First"));
			// The rows are removed only in the wizard, with no Generate afterwards.
			maker.Do("click btn_generate", "dndmaker_savenode", "click layout_wizard/btn_remove", "click layout_wizard/btn_remove");
			maker.Do("close layout_wizard", "select tree_library/Maths", "dndmaker_newnode", "edit Second", "dndmaker_editnode");
			TwoRows(maker).Do("click btn_remove", "click btn_generate", "dndmaker_savenode");
			maker.Do("select tree_library/First", "dndmaker_editnode", "select tree_groups/Label", "dndmaker_removegadget", "dndmaker_savenode");

			// First still gives four gadgets, so the saved rows and not the wizard's later state
			// drive Regenerate all.
			maker.Do("dndmaker_regeneratelayouts", "select tree_library/First", "dndmaker_editnode");
			Assert.Equal(4, Layout(maker).Length);
			maker.Do("select tree_library/Second", "dndmaker_editnode");
			Assert.Equal(new[] { "DnDBooleanInput:flag" }, Layout(maker));
		}
	}
}
