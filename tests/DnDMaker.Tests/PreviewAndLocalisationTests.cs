/*
 * Drives previewing the edited action as a DnDNode in its own window, evaluating its code with the
 * values typed into that preview, and expanding macros in a localisation CSV. Each test starts a
 * fresh Maker; the failure cases check the popup caption and that nothing further appears on
 * screen.
 */
using System.IO;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.DnD;
using EvdaRenStudio.DnD.Arguments;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using Xunit;

namespace DnDMaker.Tests
{
	public class PreviewAndLocalisationTests
	{
		/// <summary>
		/// This places an Expression argument at (100, 80) on the preview panel.
		/// </summary>
		private const string ARGUMENT = "drop tree_arguments/Expression preview_panel 100 80";

		[Fact]
		public void PreviewNodeOpensAWindowHoldingTheEditedLayoutAsADnDNode()
		{
			using var maker = new Maker();
			maker.EditedAction().Do(ARGUMENT, "type TagName a", "dndmaker_previewnode");
			var node = maker.Find<DnDNode>("DnDNode");
			Assert.IsType<Window>(node.parent);
			// The preview window must be a separate Window, not the maker window itself.
			Assert.NotSame(maker.Find("dndmaker_window"), node.parent);
			Assert.Equal("a", Assert.IsType<DnDExpressionInput>(Assert.Single(node.ChildGadgets)).TagName);
		}

		[Fact]
		public void EvaluateNodeShowsTheCodeWithTheTypedValuesAndItsCloseButtonClosesIt()
		{
			using var maker = new Maker();
			// Trace: the code refers to $(a), the preview input tagged "a" receives 5, and
			// evaluation shows "x = 5 + 1;".
			maker.EditedAction().Do("type textbox_code x = $(a) + 1;", ARGUMENT, "type TagName a", "dndmaker_previewnode",
				"type DnDNode/DnDExpressionInput 5", "dndmaker_evaluatenode");
			Assert.Contains("TextEditorPanel #text <<x = 5 + 1;", maker.Screen);
			maker.Do("click close");
			Assert.DoesNotContain("#evaluation_result", maker.Screen);
			// The "Evaluate Node" shortcut reopens the result after close.
			Assert.Contains("#evaluation_result", maker.Do("Evaluate Node").Screen);
		}

		[Fact]
		public void PreviewWithoutAnEditedActionAndEvaluateWithoutAPreviewSaySo()
		{
			using (var maker = new Maker())
			{
				// A library exists but no action is being edited, so previewing has nothing to
				// show.
				maker.NewLibrary().Do("dndmaker_previewnode");
				Assert.Equal("GMLVisualMaker_NotEditingAction", maker.Find<Label>("popup_label").LocalisationCaption);
				Assert.DoesNotContain("DnDNode", maker.Screen);
			}
			using (var maker = new Maker())
			{
				// An action is being edited but was never previewed, so there are no values to
				// evaluate.
				maker.EditedAction().Do("dndmaker_evaluatenode");
				Assert.Equal("GMLVisualMaker_NotPreviewingAction", maker.Find<Label>("popup_label").LocalisationCaption);
				Assert.DoesNotContain("#evaluation_result", maker.Screen);
			}
		}

		[Fact]
		public void ExpandLocalisationWritesEveryEntryOfFiveFieldsWithItsMacrosExpanded()
		{
			using var maker = new Maker();
			MacroExpansion.Add("who", "World");
			var source = Path.Combine(maker.Folder, "source.csv");
			var destination = Path.Combine(maker.Folder, "expanded.csv");
			// The first two rows have five fields and are kept; quoted commas do not split a
			// field. The four-field and six-field rows are expected to be left out, and ${who}
			// becomes World through the macro added above.
			File.WriteAllLines(source, new[]
			{
				"k1,\"Hello ${who}!\",\"Hallo ${who}!\",r1,d1",
				"k2,\"One, two\",\"Eins, zwei\",r2,d2",
				"short,\"a\",\"b\",r",
				"long,\"a\",\"b\",r,d,extra",
			});
			maker.Do("dndmaker_expandlocalisation", "answer " + source, "answer " + destination);
			Assert.Equal(new[]
			{
				"k1,\"Hello World!\",\"Hallo World!\",r1,d1",
				"k2,\"One, two\",\"Eins, zwei\",r2,d2",
			}, File.ReadAllLines(destination));
			Assert.DoesNotContain("#popup", maker.Screen);
		}

		[Fact]
		public void ExpandLocalisationOfAMissingSourceShowsExpandLocalisationFailed()
		{
			using var maker = new Maker();
			maker.Do("dndmaker_expandlocalisation", "answer " + Path.Combine(maker.Folder, "missing.csv"));
			Assert.Equal("GMLVisualMaker_ExpandLocalisationFailed", maker.Find<Label>("popup_label").LocalisationCaption);
			// After the source fails, the maker must not go on to ask for a destination.
			Assert.DoesNotContain("? save as", maker.Screen);
		}

	}
}
