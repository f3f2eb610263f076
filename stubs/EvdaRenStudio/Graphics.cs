// Stand-in for the editor host (EvdaRenStudio): the renderer. Nothing is drawn; a builder only
// counts what it is given.
using EvdaRenStudio.Core.Utils;

namespace EvdaRenStudio.Graphics
{
	public class Font
	{
	}

	public enum ePrimType
	{
		LINE_LIST,
		TRIANGLE_LIST
	}

	public enum eFontAlign
	{
		LEFT,
		TOP,
		CENTER
	}

	public struct VertexFormatXYC
	{
		public float x, y;
		public Colour colour;
	}

	public class PrimitiveBuilder<T> where T : struct
	{
		public int Count { get; private set; }

		public PrimitiveBuilder(ePrimType _type, int _capacity, string _name)
		{
		}

		public void AddXYC(float _x, float _y, Colour _colour) => Count++;

		public void End()
		{
		}
	}

	public static class TextRenderer
	{
		public static void DrawText(string _text, float _x, float _y, Font _font, eFontAlign _horizontal, eFontAlign _vertical, Colour _colour)
		{
		}
	}
}
