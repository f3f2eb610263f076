using System;
using System.IO;
using EvdaRenStudio;
using EvdaRenStudio.GUI;
using EvdaRenStudio.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DnDMaker.Tests
{
	/// <summary>
	/// A fresh host with the plug-in loaded as the start loads it, and a cache folder of its own.
	/// </summary>
	public class Maker : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "dndmaker-tests", Guid.NewGuid().ToString("N"));

		public Maker(bool _internalDeveloper = true, bool _start = true)
		{
			Directory.CreateDirectory(Folder);
			IDE.Reset(Path.Combine(Folder, "cache"));
			IDE.SignIn("tester", _internalDeveloper);
			PluginManager.Load(typeof(GMLVisualMaker).Assembly);
			if (_start)
				Command.execute("start_dnd_maker");
		}

		/// <summary>
		/// Each line as the user types it at the start.
		/// </summary>
		public Maker Do(params string[] _lines)
		{
			foreach (var line in _lines)
				UserInput.Run(line);
			return this;
		}

		public string Screen => UserInput.Screen();

		public T Find<T>(string _target) where T : GUIBase => UserInput.Find<T>(_target);

		public GUIBase Find(string _target) => UserInput.Find(_target);

		/// <summary>
		/// A new library named _name, made through the wizard.
		/// </summary>
		public Maker NewLibrary(string _name = "MyLib") => Do("dndmaker_newlibrary", "type textbox_name " + _name, "click button_confirm");

		/// <summary>
		/// A library with one section and one action being edited.
		/// </summary>
		public Maker EditedAction(string _action = "Add") => NewLibrary().Do("dndmaker_addsection", "edit Maths", "dndmaker_newnode", "edit " + _action, "dndmaker_editnode");

		public void Dispose()
		{
			IDE.Reset(Path.Combine(Folder, "cache"));
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
