/*
 * Checks how the maker starts and stops: the plug-in command opens its panels for an internal
 * developer, closing it releases its shortcuts, and a restart registers Save exactly once. A user
 * who is not an internal developer gets neither the command nor the shortcut, and sees an empty
 * screen.
 */
using EvdaRenStudio.KeyboardShortcuts;
using EvdaRenStudio.Plugins;
using Xunit;

namespace DnDMaker.Tests
{
	public class StartTests
	{
		[Fact]
		public void AnInternalDeveloperStartsTheMakerThroughThePluginCommand()
		{
			using var maker = new Maker();
			var screen = maker.Screen;
			foreach (var panel in new[] { "#tree_library", "#tree_arguments", "#tree_gadgets", "#tree_groups", "#preview_panel", "#textbox_code" })
				Assert.Contains(panel, screen);
			Assert.Contains("- Expression", screen);
		}

		[Fact]
		public void ClosingTheMakerReleasesItsShortcutsAndStartingItAgainRegistersThemOnce()
		{
			using var maker = new Maker().Do("close DesktopTab");
			Assert.False(KeyboardShortcutManager.Press("Save"));
			// After the restart, Save runs with no library, which produces the MustMakeLibrary
			// popup.
			maker.Do("start_dnd_maker", "Save");
			Assert.Single(KeyboardShortcutManager.Shortcuts, _s => _s.HotkeyName == "Save");
			Assert.Contains("popup_label GMLVisualMaker_MustMakeLibrary", maker.Screen);
		}

		[Fact]
		public void AUserWhoIsNoInternalDeveloperGetsNoCommandAndNoShortcut()
		{
			// Both arguments are false: no internal developer, and no start command run.
			using var maker = new Maker(false, false);
			Assert.False(Command.Exists("start_dnd_maker"));
			Assert.False(KeyboardShortcutManager.Press(Hotkeys.HotkeyNames.OpenDnDMaker));
			Assert.Empty(maker.Screen);
		}
	}
}
