// Stand-in for the editor host (EvdaRenStudio): the file system and file dialogs. Real disk I/O
// on macro-expanded paths; a relative path is taken from the program's folder. Each call runs
// its callback at once and returns a handle whose wait() has nothing left to wait for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Core.CoreOS.FileAPI;
using EvdaRenStudio;
using EvdaRenStudio.Core.Utils;

namespace Core.CoreOS.FileAPI
{
	public enum eFileMode
	{
		Text,
		Binary
	}

	public interface IOpenFileDialog
	{
		bool MultiSelect { get; set; }
		bool SelectFolder { get; set; }
		List<Tuple<string, string>> Filters { get; set; }
		string InitialDirectory { get; set; }
		void ShowDialog(Action<object, object> _onResult, Action<EvdaRenStudio.FileAPI.FileError, string, object> _onError);
	}

	public interface ISaveFileDialog
	{
		List<Tuple<string, string>> Filters { get; set; }
		string InitialDirectory { get; set; }
		void ShowDialog(Action<object, object> _onResult, Action<EvdaRenStudio.FileAPI.FileError, string, object> _onError);
	}
}

namespace EvdaRenStudio.FileAPI
{
	public enum FileError
	{
		SEGOK,
		NOT_FOUND,
		IO_ERROR
	}

	public class FileHandle
	{
		public void wait()
		{
		}
	}

	public static class FileSystem
	{
		/// <summary>
		/// Expands macros, then takes a relative path from the program's folder.
		/// </summary>
		public static string Resolve(string _path)
		{
			var path = PlatformSafePath(MacroExpansion.Expand(_path));
			return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
		}

		public static string PlatformSafePath(string _path) => _path?.Replace('\\', Path.DirectorySeparatorChar);

		private static FileHandle Run(Func<object> _work, Action<object, object> _onDone, Action<FileError, string, object> _onError)
		{
			object result;
			try
			{
				result = _work();
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
			{
				_onError?.Invoke(e is FileNotFoundException || e is DirectoryNotFoundException ? FileError.NOT_FOUND : FileError.IO_ERROR, e.Message, null);
				return new FileHandle();
			}
			_onDone?.Invoke(result, null);
			return new FileHandle();
		}

		public static FileHandle ReadXML(string _path, Action<object, object> _onLoad, Action<FileError, string, object> _onError)
		{
			return Run(() =>
			{
				var document = new XmlDocument();
				document.Load(Resolve(_path));
				return document;
			}, _onLoad, _onError);
		}

		public static FileHandle WriteXML(string _path, XmlDocument _document, Action<object, object> _onDone = null, Action<FileError, string, object> _onError = null)
		{
			return Run(() =>
			{
				var path = Resolve(_path);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				_document.Save(path);
				return FileError.SEGOK;
			}, _onDone, _onError);
		}

		public static FileHandle WriteText(string _path, string _content, Action<object, object> _onDone, Action<FileError, string, object> _onError, eFileMode _mode)
		{
			return Run(() =>
			{
				var path = Resolve(_path);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, _content);
				return FileError.SEGOK;
			}, _onDone, _onError);
		}

		public static FileHandle CreateDirectory(string _path)
		{
			return Run(() => Directory.CreateDirectory(Resolve(_path)), null, null);
		}

		public static FileHandle DirectoryExists(string _path, Action<object, object> _onResult)
		{
			_onResult?.Invoke(Directory.Exists(Resolve(_path)) ? FileError.SEGOK : FileError.NOT_FOUND, null);
			return new FileHandle();
		}

		public static FileHandle DeleteFile(string _path)
		{
			return Run(() =>
			{
				File.Delete(Resolve(_path));
				return FileError.SEGOK;
			}, null, null);
		}

		public static IOpenFileDialog OpenFileDialog() => new FileDialog(true);

		public static ISaveFileDialog SaveFileDialog() => new FileDialog(false);
	}

	/// <summary>
	/// Waits for the host's user: a path answers it, "cancel" closes it and runs neither callback. An open dialog given
	/// a file (or folder) that does not exist reports NOT_FOUND.
	/// </summary>
	internal class FileDialog : IOpenFileDialog, ISaveFileDialog, IPrompt
	{
		private readonly bool m_open;
		private Action<object, object> m_onResult;
		private Action<FileError, string, object> m_onError;

		public bool MultiSelect { get; set; }
		public bool SelectFolder { get; set; }
		public List<Tuple<string, string>> Filters { get; set; } = new List<Tuple<string, string>>();
		public string InitialDirectory { get; set; }

		public FileDialog(bool _open)
		{
			m_open = _open;
		}

		public string Question
		{
			get
			{
				var filters = string.Join(" ", Filters.ConvertAll(_f => _f.Item2 == "" ? "(folder)" : _f.Item2));
				return (m_open ? "open file " : "save as ") + filters + " (type a path, or cancel)";
			}
		}

		public void ShowDialog(Action<object, object> _onResult, Action<FileError, string, object> _onError)
		{
			m_onResult = _onResult;
			m_onError = _onError;
			IDE.Prompts.Add(this);
		}

		public void Answer(string _answer)
		{
			IDE.Prompts.Remove(this);
			if (_answer == "cancel")
				return;
			var path = FileSystem.Resolve(_answer);
			if (m_open && !(SelectFolder ? Directory.Exists(path) : File.Exists(path)))
			{
				m_onError(FileError.NOT_FOUND, path, null);
				return;
			}
			m_onResult(path, null);
		}
	}
}
