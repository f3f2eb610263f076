// The start: signs in an internal developer, loads the plug-in from its assembly as the editor
// does, runs its start_dnd_maker command, then takes one user input per line from standard input
// and prints the screen after each.
using System;
using System.IO;
using System.Reflection;
using EvdaRenStudio;
using EvdaRenStudio.Plugins;

IDE.Reset(Path.Combine(Path.GetTempPath(), "EvdaRenStudio", "Cache"));
IDE.SignIn(Environment.UserName, true);
PluginManager.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "GMLVisualMaker.dll")));
Command.execute("start_dnd_maker");
IDE.WindowManager.Render();
Console.WriteLine(UserInput.Screen());

string line;
while ((line = Console.ReadLine()) != null)
{
	Console.WriteLine("> " + line);
	try
	{
		UserInput.Run(line);
	}
	catch (Exception e)
	{
		Console.WriteLine("! " + e.Message);
	}
	Console.WriteLine(UserInput.Screen());
}
