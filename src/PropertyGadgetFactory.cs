/*
 * Builds the editing row for one reflected property of an object, choosing an input gadget from a
 * type map loaded once from "./property_to_gadget.xml". Load must finish before GetPropertyGadget
 * for mapped gadgets to be used; until then every enum gets a list or combo box and every other
 * type gets a text box. GetPropertyGadget places a name label and the chosen gadget into a
 * "DnDMaker_PropertyItem" layout, seeds the gadget with the property's current value, and writes
 * each edited value back through PropertyInfo.SetValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.FileAPI;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Layout;
using System.Reflection;
using System.Xml;

namespace DnDMaker
{
    internal static class PropertyGadgetFactory
    {
        #region Type and gadget map
        /// <summary>
        /// Describes one gadget choice. GadgetConstructor makes a new gadget instance on each call,
        /// and GadgetStyle is applied to that gadget.
        /// </summary>
        internal class InputGadgetInfo
        {
            public Func<IInputGadget> GadgetConstructor;
            public String GadgetStyle;
        }

        /// <summary>
        /// Holds the gadgets for one property type. An entry in PropertyGadgets for a property name
        /// overrides DefaultGadget.
        /// </summary>
        internal class TypeInputInfo
        {
            public InputGadgetInfo DefaultGadget;
            public readonly Dictionary<String, InputGadgetInfo> PropertyGadgets = new Dictionary<String, InputGadgetInfo>();
        }

        public static readonly IDictionary<Type, TypeInputInfo> PropertyTypeMap = new Dictionary<Type, TypeInputInfo>();

        private const int FALLBACK_HEIGHT = 30;
        private static bool m_hasLoaded;

        public static void Load()
        {
            // The flag is set only in Properties_OnLoad, so a failed read lets a later Load try
            // again.
            if (m_hasLoaded)
            {
                return;
            }

            // wait() blocks until the read has finished, so the map is filled (or left unchanged)
            // when Load returns.
            FileSystem.ReadXML("./property_to_gadget.xml",
                        Properties_OnLoad, Properties_OnError).wait();
        }

        private static void Properties_OnLoad(object _result, object _userData)
        {
            // The flag is set before the content checks, so a file that reads but is malformed is
            // not read again.
            m_hasLoaded = true;
            XmlDocument xml = _result as XmlDocument;
            Assembly[] asm = AppDomain.CurrentDomain.GetAssemblies();

            if (xml == null)
            {
                return;
            }

            if (xml.DocumentElement == null)
            {
                return;
            }

            XmlNodeList nodeList = xml.DocumentElement.SelectNodes("Property");

            if (nodeList == null)
            {
                return;
            }

            // Each Property element uses the attributes property_class, input_class, stylename and
            // optional property_name. Entries whose classes cannot be resolved are skipped.
            foreach (XmlElement element in nodeList)
            {
                Type propertyType = Properties_GetType(element.GetAttribute("property_class"), asm);
                if (propertyType == null)
                {
                    continue;
                }

                TypeInputInfo info;
                if (!PropertyTypeMap.TryGetValue(propertyType, out info))
                {
                    // The type gets an entry even if its input class later fails to resolve. Such
                    // a type then skips the enum handling in GetPropertyGadget and gets a text
                    // box.
                    info = new TypeInputInfo();
                    PropertyTypeMap.Add(propertyType, info);
                }
                InputGadgetInfo input = Properties_LoadInfo(element, asm);
                if (input == null)
                {
                    continue;
                }
                String propertyName = element.GetAttribute("property_name");

                // An empty property_name makes the gadget the type's default, and a later element
                // replaces an earlier one. A repeated non-empty name for the same type makes
                // Dictionary.Add throw.
                if (propertyName == "")
                {
                    info.DefaultGadget = input;
                }
                else
                {
                    info.PropertyGadgets.Add(propertyName, input);
                }
            }
        }

        /// <summary>
        /// Assembly.GetType(string) returns null for an unknown name, so the first loaded assembly
        /// that defines the full type name wins, and null means no assembly does.
        /// </summary>
        private static Type Properties_GetType(String _typename, IEnumerable<Assembly> _assemblies)
        {
            return _assemblies.Select(_a => _a.GetType(_typename))
                              .FirstOrDefault(_gadgetType => _gadgetType != null);
        }

        private static InputGadgetInfo Properties_LoadInfo(XmlElement _node, Assembly[] _assemblies)
        {
            if (_node == null)
            {
                return null;
            }

            String styleName = _node.GetAttribute("stylename");
            String typeName = _node.GetAttribute("input_class");
            Type gadgetType = Properties_GetType(typeName, _assemblies);
            if (gadgetType == null)
            {
                return null;
            }

            // Each call creates a new instance through the parameterless constructor. The cast
            // throws InvalidCastException if the class does not implement IInputGadget.
            return new InputGadgetInfo { GadgetConstructor = () => (IInputGadget)Activator.CreateInstance(gadgetType), GadgetStyle = styleName };
        }

        private static void Properties_OnError(FileError _result, String _message, object _userdata)
        {
            Log.WriteLine(eLog.error, "Cannot load property type map.");
            StudioConsole.WriteLine("Cannot load property type map.");
        }
        #endregion


        /// <summary>
        /// Gadget choice order: for a mapped type, the gadget registered for this property's name,
        /// then the type's default, then a text box. For an unmapped type, a [Flags] enum gets a
        /// multi-select ListBox, any other enum a ComboBox, and everything else a TextBox.
        /// _inputGadget is always assigned, even when null is returned.
        /// </summary>
        public static GUIBase GetPropertyGadget(DnDMakerModule _module, PropertyInfo _propInfo, object _object,
                                                out IInputGadget _inputGadget)
        {
            GUIBase item =
                _module.Ide.WindowManager.CreateLayout("DnDMaker_PropertyItem").First() as
                GUIBase;

            String gadgetStyle;
            TypeInputInfo info;
            if (!PropertyTypeMap.TryGetValue(_propInfo.PropertyType, out info))
            {
                if (_propInfo.PropertyType.IsEnum)
                {
                    if (_propInfo.PropertyType.GetCustomAttribute<FlagsAttribute>() != null)
                    {
                        ListBox listbox = new ListBox();
                        listbox.AddEnumList(_propInfo.PropertyType);
                        _inputGadget = listbox;
                        gadgetStyle = "properties_multilistbox";
                    }
                    else
                    {
                        ComboBox combobox = new ComboBox();
                        combobox.SelectionListBox.AddEnumList(_propInfo.PropertyType);
                        _inputGadget = combobox;
                        gadgetStyle = "properties_listbox";
                    }
                }
                else
                {
                    _inputGadget = new TextBox();
                    gadgetStyle = "properties_textbox";
                }
            }
            else
            {
                InputGadgetInfo input;
                if (!info.PropertyGadgets.TryGetValue(_propInfo.Name, out input))
                {
                    // A null DefaultGadget here falls back to a text box, as for a type the map
                    // does not list.
                    input = info.DefaultGadget;
                }
                _inputGadget = input != null ? input.GadgetConstructor() : new TextBox();
                gadgetStyle = input != null ? input.GadgetStyle : "properties_textbox";
            }
            GUIBase gadget = _inputGadget as GUIBase;
            // An input gadget that is not a GUIBase cannot be placed in the row, so the row is
            // destroyed and null is returned.
            if (gadget == null)
            {
                Log.WriteLine(eLog.error, "We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
                StudioConsole.WriteLine("We don't have a gadget to edit the type {0}.", _propInfo.PropertyType.FullName);
                item.Destroy();
                return null;
            }
            gadget.StyleName = gadgetStyle;
            Label nameLabel = new Label(_propInfo.Name);
            nameLabel.StyleName = "property_name";
            item.FindGadget("panel_name").AddChildGadget(nameLabel, -1);
            item.FindGadget("panel_property").AddChildGadget(gadget, -1);
            // A gadget with a fixed pixel height sets the row height; any other height mode gives
            // the row FALLBACK_HEIGHT pixels.
            if (gadget.Height != null && gadget.Height.mode == eGUIAlignmentMode.PIXEL)
            {
                item.Height = new GUIAlignmentInput(gadget.Height);
            }
            else
            {
                item.Height = new GUIAlignmentInput(FALLBACK_HEIGHT, eGUIAlignmentMode.PIXEL);
            }
            // Turns the gadget's text into the property type before assigning it. Enums go through
            // Enum.Parse, Colour through its string constructor, and everything else through
            // Convert.ChangeType. For example, "12" for an int property becomes 12, while "abc"
            // throws FormatException, which propagates out of the handler.
            _inputGadget.OnValueChanged.DoEveryTime(
                _value =>
                {
                    object val;
                    if (_propInfo.PropertyType.IsEnum)
                    {
                        val = Enum.Parse(_propInfo.PropertyType, _value);
                    }
                    else if (_propInfo.PropertyType == typeof(Colour))
                    {
                        val = new Colour(_value);
                    }
                    else
                    {
                        val = Convert.ChangeType(_value, _propInfo.PropertyType);
                    }
                    _propInfo.SetValue(_object, val);
                });
            // A null property value is shown as an empty string. The handler is already attached
            // when the gadget is seeded.
            _inputGadget.ValueFromString((_propInfo.GetValue(_object) ?? String.Empty).ToString());
            return item;
        }
    }
}
