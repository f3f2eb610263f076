/*
 * String constants used as hotkey names, so each hotkey name is spelled the same wherever the
 * constant is used.
 */
namespace DnDMaker.Hotkeys
{
	public static class HotkeyNames
	{
		public const string OpenDnDMaker = "Start GMLVisualMaker";
		public const string NewLibrary = "New Library";
		public const string ExpandLocalisation = "Expand Localisation";
		public const string ExportLibrary = "Export Library";
		public const string PreviewNode = "Preview Node";
		public const string EvaluateNode = "Evaluate Node";
	}
}
