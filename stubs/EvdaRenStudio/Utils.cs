// Stand-in for the editor host (EvdaRenStudio): events, logging, macros, language strings,
// colours and plain geometry. Plain and in memory; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace EvdaRenStudio.Core.Utils
{
	/// <summary>
	/// A list of listeners of one delegate type. Throw calls each listener with the given
	/// arguments; a DoOnce listener is dropped before it runs.
	/// </summary>
	public class WeakEventStruct<T> where T : Delegate
	{
		private readonly List<(T listener, bool once)> m_listeners = new List<(T, bool)>();

		public bool HasListeners => m_listeners.Count > 0;

		public void DoEveryTime(T _listener) => m_listeners.Add((_listener, false));

		public void DoOnce(T _listener) => m_listeners.Add((_listener, true));

		public void Remove(T _listener) => m_listeners.RemoveAll(_l => Equals(_l.listener, _listener));

		/// <summary>
		/// Returns what the last listener returned, for events that ask a question.
		/// </summary>
		public object Throw(params object[] _args)
		{
			object result = null;
			foreach (var entry in m_listeners.ToList())
			{
				if (entry.once)
					m_listeners.Remove(entry);
				try
				{
					result = entry.listener.DynamicInvoke(_args);
				}
				catch (TargetInvocationException e) when (e.InnerException != null)
				{
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				}
			}
			return result;
		}
	}

	public enum eLog
	{
		error,
		warning,
		info
	}

	public static class Log
	{
		public static readonly List<string> Lines = new List<string>();

		public static void WriteLine(eLog _level, string _format, params object[] _args)
		{
			var line = _level + ": " + (_args.Length > 0 ? string.Format(_format, _args) : _format);
			Lines.Add(line);
			Console.Error.WriteLine(line);
		}
	}

	public static class StudioConsole
	{
		public static void WriteLine(string _format, params object[] _args)
		{
			Console.Error.WriteLine(_args.Length > 0 ? string.Format(_format, _args) : _format);
		}
	}

	public static class YYDebug
	{
		public static void BreakDebugger()
		{
			if (Debugger.IsAttached)
				Debugger.Break();
		}
	}

	/// <summary>
	/// Named macros written as ${name}. Values are kept as given and expanded, recursively, only
	/// when Expand runs, so repointing one macro moves every macro built on it. Unknown names stay.
	/// </summary>
	public static class MacroExpansion
	{
		private static readonly Dictionary<string, string> s_macros = new Dictionary<string, string>();

		public static void Add(string _name, string _value) => s_macros[_name] = _value;

		internal static void Clear() => s_macros.Clear();

		public static string Expand(string _text)
		{
			if (_text == null)
				return null;
			for (int depth = 0; depth < 32 && _text.Contains("${"); depth++)
			{
				var expanded = s_macros.Aggregate(_text, (_current, _macro) => _current.Replace("${" + _macro.Key + "}", _macro.Value));
				if (expanded == _text)
					break;
				_text = expanded;
			}
			return _text;
		}
	}

	/// <summary>
	/// The host's string table. GetString gives the key itself where it holds no string.
	/// </summary>
	public static class Language
	{
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

		public static string GetString(string _key, params object[] _args)
		{
			if (_key == null || !Strings.TryGetValue(_key, out var text))
				return _key;
			return _args.Length > 0 ? string.Format(text, _args) : text;
		}

		/// <summary>
		/// Splits a CSV line at the commas that are outside quotes; the quotes stay in the parts.
		/// </summary>
		public static IList<string> Separate(string _line, StringBuilder _builder)
		{
			var parts = new List<string>();
			var inQuotes = false;
			_builder.Clear();
			foreach (var c in _line)
			{
				if (c == '"')
					inQuotes = !inQuotes;
				if (c == ',' && !inQuotes)
				{
					parts.Add(_builder.ToString());
					_builder.Clear();
					continue;
				}
				_builder.Append(c);
			}
			parts.Add(_builder.ToString());
			return parts;
		}
	}

	/// <summary>
	/// An RGBA colour; its text form is #RRGGBBAA.
	/// </summary>
	public class Colour
	{
		public byte r, g, b, a;

		public static Colour Red => new Colour(255, 0, 0, 255);
		public static Colour Yellow => new Colour(255, 255, 0, 255);

		public Colour(int _r, int _g, int _b, int _a)
		{
			r = (byte)_r;
			g = (byte)_g;
			b = (byte)_b;
			a = (byte)_a;
		}

		public Colour(string _text)
		{
			var hex = _text.TrimStart('#');
			if (hex.Length == 6)
				hex += "FF";
			var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			r = (byte)(value >> 24);
			g = (byte)(value >> 16);
			b = (byte)(value >> 8);
			a = (byte)value;
		}

		public static implicit operator Colour(string _text) => new Colour(_text);

		public override string ToString() => string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", r, g, b, a);
	}

	public class point
	{
		public float x, y;

		public point()
		{
		}

		public point(float _x, float _y)
		{
			x = _x;
			y = _y;
		}
	}

	/// <summary>
	/// A rectangle kept as position and size; right and bottom edges are outside it.
	/// </summary>
	public class rect
	{
		public float x, y, w, h;

		public float left => x;
		public float top => y;
		public float right => x + w;
		public float bottom => y + h;

		public rect()
		{
		}

		public rect(float _left, float _top, float _right, float _bottom)
		{
			x = _left;
			y = _top;
			w = _right - _left;
			h = _bottom - _top;
		}

		public bool Contains(point _p) => _p.x >= left && _p.x < right && _p.y >= top && _p.y < bottom;

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1} {2}x{3}", x, y, w, h);
	}

	/// <summary>
	/// Path helpers; macros in a path are left for FileSystem to expand.
	/// </summary>
	public static class EvdaRenPath
	{
		public static string Combine(params string[] _parts) => Path.Combine(_parts);

		public static string GetDirectoryName(string _path) => Path.GetDirectoryName(_path);

		public static string GetFileNameWithoutExtension(string _path) => Path.GetFileNameWithoutExtension(_path);

		public static char[] GetInvalidFileNameChars() => Path.GetInvalidFileNameChars();
	}
}
