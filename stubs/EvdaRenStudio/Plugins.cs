// Stand-in for the editor host (EvdaRenStudio): sign-in, plug-ins, commands, modules and
// keyboard shortcuts. Plain and in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using CorePlugins.Attributes;
using EvdaRenStudio.Core.Managers;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.GUI.Layout;
using EvdaRenStudio.Graphics;
using EvdaRenStudio.KeyboardShortcuts;
using EvdaRenStudio.Plugins;

namespace EvdaRenStudio
{
	public class User
	{
		public string Name { get; set; } = "guest";
		public bool InternalDeveloper { get; set; }
	}

	/// <summary>
	/// The host program's state. Sign-in stand-in: nobody is an internal developer until the host
	/// signs one in.
	/// </summary>
	public static class IDE
	{
		public static User CurrentUser { get; private set; } = new User();
		public static Font Font { get; } = new Font();
		public static WindowManager WindowManager { get; private set; } = new WindowManager();
		public static ModulePackage Package { get; private set; } = new ModulePackage(WindowManager);

		public static void SignIn(string _name, bool _internalDeveloper)
		{
			CurrentUser = new User { Name = _name, InternalDeveloper = _internalDeveloper };
		}

		/// <summary>
		/// Closes every window and forgets every command, shortcut, layout, macro and prompt, as a
		/// fresh start of the host. The cache folder macro points at _cacheDirectory.
		/// </summary>
		public static void Reset(string _cacheDirectory)
		{
			foreach (var window in WindowManager.Windows.ToList())
				window.Destroy();
			WindowManager = new WindowManager();
			Package = new ModulePackage(WindowManager);
			CurrentUser = new User();
			Command.Clear();
			KeyboardShortcutManager.Clear();
			LayoutManager.Clear();
			MacroExpansion.Clear();
			MacroExpansion.Add("system_cache_directory", _cacheDirectory);
			Prompts.Clear();
		}

		/// <summary>
		/// Questions and file dialogs waiting for the host's user, newest last.
		/// </summary>
		public static readonly List<IPrompt> Prompts = new List<IPrompt>();
	}

	/// <summary>
	/// Something that waits for the host's user to answer it.
	/// </summary>
	public interface IPrompt
	{
		string Question { get; }
		void Answer(string _answer);
	}
}

namespace CorePlugins.Attributes
{
	[AttributeUsage(AttributeTargets.Method)]
	public class PluginFunctionAttribute : Attribute
	{
		public string Name { get; }
		public string Description { get; }

		public PluginFunctionAttribute(string _name, string _id, string _description)
		{
			Name = _name;
			Description = _description;
		}

		public PluginFunctionAttribute(string _name, string _id, string _description, string _kind, Type _module)
			: this(_name, _id, _description)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ModuleAttribute : Attribute
	{
		public string Name { get; }

		public ModuleAttribute(string _name, string _description)
		{
			Name = _name;
		}
	}
}

namespace EvdaRenStudio.Plugins
{
	public interface IPlugin
	{
		string Name { get; }
		string FeatureFlag { get; }
		void Initialise(out List<PluginFunction> _pluginCommands);
		void Unload();
	}

	/// <summary>
	/// A module that the host creates for a command and hands the IDE to.
	/// </summary>
	public interface IProvideIDE
	{
		ModulePackage Package { get; }
		void Initialise(ModulePackage _ide);
	}

	public class ModulePackage
	{
		public WindowManager WindowManager { get; }

		public ModulePackage(WindowManager _windowManager)
		{
			WindowManager = _windowManager;
		}
	}

	/// <summary>
	/// A command a plug-in offers; running it creates ModuleType when one is named.
	/// </summary>
	public class PluginFunction
	{
		public string Name { get; }
		public string Description { get; }
		public Type ModuleType { get; }

		public PluginFunction(string _name, string _id, string _description, string _kind, Type _moduleType)
		{
			Name = _name;
			Description = _description;
			ModuleType = _moduleType;
		}
	}

	/// <summary>
	/// The host's command table, by name.
	/// </summary>
	public static class Command
	{
		private static readonly Dictionary<string, Action<object>> s_commands = new Dictionary<string, Action<object>>();

		public static IEnumerable<string> Names => s_commands.Keys;

		public static bool Exists(string _name) => s_commands.ContainsKey(_name);

		public static bool execute(string _name) => execute_object(_name, null);

		public static bool execute_object(string _name, object _object)
		{
			if (!s_commands.TryGetValue(_name, out var command))
			{
				Log.WriteLine(eLog.warning, "Unknown command '{0}'", _name);
				return false;
			}
			command(_object);
			return true;
		}

		public static void Register(PluginFunction _function)
		{
			s_commands[_function.Name] = _object =>
			{
				if (_function.ModuleType != null)
					StartModule(_function.ModuleType);
			};
		}

		/// <summary>
		/// Creates the module and hands it the IDE; once it has taken the IDE, its
		/// [PluginFunction] methods become commands of this instance.
		/// </summary>
		private static void StartModule(Type _moduleType)
		{
			var module = (IProvideIDE)Activator.CreateInstance(_moduleType, true);
			module.Initialise(IDE.Package);
			if (module.Package == null)
				return;
			foreach (var method in _moduleType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				var attribute = method.GetCustomAttribute<PluginFunctionAttribute>();
				if (attribute == null)
					continue;
				s_commands[attribute.Name] = _object =>
				{
					try
					{
						method.Invoke(module, method.GetParameters().Length == 1 ? new[] { _object } : null);
					}
					catch (TargetInvocationException e) when (e.InnerException != null)
					{
						ExceptionDispatchInfo.Capture(e.InnerException).Throw();
					}
				};
			}
		}

		internal static void Clear() => s_commands.Clear();
	}

	/// <summary>
	/// Loads a plug-in as the editor does: registers its Layouts folder, calls Initialise and
	/// registers the commands it returns.
	/// </summary>
	public static class PluginManager
	{
		public static List<IPlugin> Load(Assembly _assembly)
		{
			var layouts = Path.Combine(Path.GetDirectoryName(_assembly.Location), "Layouts");
			if (Directory.Exists(layouts))
				LayoutManager.LoadLayoutFolder(layouts);
			var plugins = new List<IPlugin>();
			foreach (var type in _assembly.GetTypes().Where(_t => typeof(IPlugin).IsAssignableFrom(_t) && !_t.IsAbstract))
			{
				var plugin = (IPlugin)Activator.CreateInstance(type);
				plugin.Initialise(out var functions);
				foreach (var function in functions ?? new List<PluginFunction>())
					Command.Register(function);
				plugins.Add(plugin);
			}
			return plugins;
		}
	}
}

namespace EvdaRenStudio.KeyboardShortcuts
{
	public interface IShortcutContext
	{
	}

	public abstract class Shortcut
	{
		private readonly Action m_action;

		public string HotkeyName { get; }
		public bool IsDeveloperOnly { get; set; }

		protected Shortcut(string _hotkeyName, Action _action)
		{
			HotkeyName = _hotkeyName;
			m_action = _action;
		}

		public void Run() => m_action();
	}

	public class GlobalShortcut : Shortcut
	{
		public GlobalShortcut(string _hotkeyName, Action _action) : base(_hotkeyName, _action)
		{
		}
	}

	public class ModuleShortcut : Shortcut
	{
		public IProvideIDE Module { get; }

		public ModuleShortcut(string _hotkeyName, Action _action, IProvideIDE _module) : base(_hotkeyName, _action)
		{
			Module = _module;
		}
	}

	public static class KeyboardShortcutManager
	{
		private static readonly List<Shortcut> s_shortcuts = new List<Shortcut>();

		public static IEnumerable<Shortcut> Shortcuts => s_shortcuts;

		public static void RegisterShortcut(Shortcut _shortcut) => s_shortcuts.Add(_shortcut);

		public static bool UnregisterShortcut(Shortcut _shortcut) => s_shortcuts.Remove(_shortcut);

		/// <summary>
		/// Presses the hotkey: the newest shortcut of that name runs, a developer-only one only for
		/// an internal developer. Returns whether one ran.
		/// </summary>
		public static bool Press(string _hotkeyName)
		{
			var shortcut = s_shortcuts.LastOrDefault(_s => _s.HotkeyName == _hotkeyName);
			if (shortcut == null || (shortcut.IsDeveloperOnly && !IDE.CurrentUser.InternalDeveloper))
				return false;
			shortcut.Run();
			return true;
		}

		internal static void Clear() => s_shortcuts.Clear();
	}
}
