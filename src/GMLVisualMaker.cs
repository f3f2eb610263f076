/*
 * Registers a plugin that, only for users marked as internal developers, offers a command that
 * opens the drag and drop maker module and binds a global hotkey that runs that same command.
 * Unload releases the hotkey set up in Initialise.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DnDMaker.Hotkeys;
using EvdaRenStudio;
using EvdaRenStudio.Core;
using EvdaRenStudio.GUI;
using EvdaRenStudio.KeyboardShortcuts;
using EvdaRenStudio.Plugins;
using CorePlugins;
using CorePlugins.Attributes;
using EvdaRenStudio.Core.Managers;

namespace DnDMaker
{
    public sealed class GMLVisualMaker : IPlugin
    {
        internal const string PluginCommand = "start_dnd_maker";
        GlobalShortcut m_shortcut;
        public string Name
        {
            get { return "GMLVisualMaker"; }
        }

        public string FeatureFlag
        {
            get { return ""; }
        }

        public void Initialise(out List<PluginFunction> pluginCommands)
        {
            pluginCommands = new List<PluginFunction>();

            // Other users get an empty command list and no shortcut, so m_shortcut stays null and
            // Unload skips it.
            if (IDE.CurrentUser.InternalDeveloper)
            {
                pluginCommands.Add(new PluginFunction(PluginCommand, "yy_start_dnd_maker", "Open the Drag and Drop maker application.", "create", typeof(DnDMakerModule)));
                // The hotkey runs the command by its registered name, so the hotkey and the
                // command share one path.
                m_shortcut = new GlobalShortcut(HotkeyNames.OpenDnDMaker, delegate { Command.execute(PluginCommand); });
                KeyboardShortcutManager.RegisterShortcut(m_shortcut);
            }
        }

        public void Unload()
        {
            if (m_shortcut != null)
                KeyboardShortcutManager.UnregisterShortcut(m_shortcut);
        }
    }
}
