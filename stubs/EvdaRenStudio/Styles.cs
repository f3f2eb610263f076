// Stand-in for the editor host (EvdaRenStudio): styles. There is no style sheet here, so
// applying a style sets nothing.
using System;

namespace EvdaRenStudio.GUI.Styles
{
	public enum eCSSFlags
	{
		NONE,
		INHERIT_DISABLED
	}

	public enum eCSSMode
	{
		TYPE_SELECTOR
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class CSSFlagsAttribute : Attribute
	{
		public CSSFlagsAttribute(eCSSFlags _flags)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class CSSAttribute : Attribute
	{
		public CSSAttribute(string _name, string _description, eCSSMode _mode)
		{
		}
	}

	public static class StyleManager
	{
		public static void Set(object _target, string _styleName)
		{
		}
	}
}
