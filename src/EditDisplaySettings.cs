/*
 * Holds the display settings for editing gadgets: anchor radius and colour, highlight colour,
 * minimum resize width and height, and cursor names for each resize direction. The constructor
 * assigns defaults and sets StyleName last, which hands the object to StyleManager.Set under that
 * name. The CSS attributes link each property to a style key.
 */
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.GUI.Styles;

namespace DnDMaker
{
    class EditDisplaySettings : IEditDisplaySettings
    {
        /// <summary>
        /// Starts empty so the getter returns an empty string rather than null before any
        /// assignment; the constructor replaces it.
        /// </summary>
        private string m_styleName = "";
        [CSSFlags(eCSSFlags.INHERIT_DISABLED)]
        public string StyleName
        {
            get
            {
                return m_styleName;
            }
            set
            {
                m_styleName = value;
                // Every assignment calls StyleManager.Set again, even when the same name is
                // assigned twice.
                StyleManager.Set(this, value);
            }
        }

        [CSS("anchor_radius", "The anchor radius", eCSSMode.TYPE_SELECTOR)]
        public int AnchorRadius { get; set; }
        [CSS("highlight_color", "The color of the highlight outline", eCSSMode.TYPE_SELECTOR)]
        public Colour HighlightColor { get; set; }
        [CSS("anchor_color", "The color of the anchor", eCSSMode.TYPE_SELECTOR)]
        public Colour AnchorColor { get; set; }
        [CSS("min_resize_x", "The minimim width of a gadget", eCSSMode.TYPE_SELECTOR)]
        public int MinResizeX { get; set; }
        [CSS("min_resize_y", "The minimum height of a gadget", eCSSMode.TYPE_SELECTOR)]
        public int MinResizeY { get; set; }
        [CSS("cursor_diagonal_top", "The cursor for resizing diagonally top-left", eCSSMode.TYPE_SELECTOR)]
        public string DiagonalTopLeftCursor { get; set; }
        [CSS("cursor_diagonal_bottom", "The cursor for resizing diagonally bottom-left", eCSSMode.TYPE_SELECTOR)]
        public string DiagonalBottomLeftCursor { get; set; }
        [CSS("cursor_vertical", "The cursor for resizing vertically", eCSSMode.TYPE_SELECTOR)]
        public string VerticalCursor { get; set; }
        [CSS("cursor_horizontal", "The cursor for resizing horizontally", eCSSMode.TYPE_SELECTOR)]
        public string HorizontalCursor { get; set; }

        public EditDisplaySettings()
        {
            AnchorRadius = 3;
            HighlightColor = new Colour(188, 26, 26, 255);
            AnchorColor = new Colour(228, 20, 20, 255);
            MinResizeX = 10;
            MinResizeY = 10;
            DiagonalBottomLeftCursor = "Resize_BottomLeft";
            DiagonalTopLeftCursor = "Resize_TopLeft";
            VerticalCursor = "Resize_Vertical";
            HorizontalCursor = "Resize_Horizontal";
            // Assigned after the defaults above, so StyleManager.Set receives an object whose
            // properties already hold their default values.
            StyleName = "dndmaker_editor";
        }
    }
}
