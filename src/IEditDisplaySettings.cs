/*
 * Display settings for editing: anchor radius and colour, highlight colour, minimum resize sizes,
 * and cursor names for each resize direction.
 */
using EvdaRenStudio.Core.Utils;

namespace DnDMaker
{
	interface IEditDisplaySettings
	{
		int AnchorRadius { get; set; }
		Colour HighlightColor { get; set; }
		Colour AnchorColor { get; set; }
		int MinResizeX { get; set; }
		int MinResizeY { get; set; }
		string DiagonalTopLeftCursor { get; set; }
		string DiagonalBottomLeftCursor { get; set; }
		string VerticalCursor { get; set; }
		string HorizontalCursor { get; set; }
	}
}
