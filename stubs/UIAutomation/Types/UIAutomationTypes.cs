// Stand-in for the UIAutomationTypes assembly (Windows UI Automation is not here): the called types
// and members only, for the stand-in desktop of stubs/UIAutomation/Client/UIAutomationClient.cs.
using System.Linq;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = 7,
        Parent = 8,
        Ancestors = 16,
    }

    public enum ToggleState
    {
        Off = 0,
        On = 1,
        Indeterminate = 2,
    }

    public class AutomationIdentifier
    {
        internal AutomationIdentifier(int id, string programmaticName)
        {
            Id = id;
            ProgrammaticName = programmaticName;
        }

        public int Id { get; }

        public string ProgrammaticName { get; }
    }

    public class AutomationProperty : AutomationIdentifier
    {
        public AutomationProperty(int id, string programmaticName) : base(id, programmaticName) { }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        public AutomationPattern(int id, string programmaticName) : base(id, programmaticName) { }
    }

    /// <summary>The UI Automation control types by their documented ids; the desktop description names them without "ControlType.".</summary>
    public class ControlType : AutomationIdentifier
    {
        static readonly string[] Names = {
            "Button", "Calendar", "CheckBox", "ComboBox", "Edit", "Hyperlink", "Image", "ListItem", "List", "Menu",
            "MenuBar", "MenuItem", "ProgressBar", "RadioButton", "ScrollBar", "Slider", "Spinner", "StatusBar", "Tab",
            "TabItem", "Text", "ToolBar", "ToolTip", "Tree", "TreeItem", "Custom", "Group", "Thumb", "DataGrid",
            "DataItem", "Document", "SplitButton", "Window", "Pane", "Header", "HeaderItem", "Table", "TitleBar", "Separator",
        };

        static readonly ControlType[] All = Names.Select((n, i) => new ControlType(50000 + i, "ControlType." + n)).ToArray();

        ControlType(int id, string programmaticName) : base(id, programmaticName) { }

        public static ControlType LookupById(int id) => id >= 50000 && id < 50000 + All.Length ? All[id - 50000] : null;

        /// <summary>Stand-in only: the control type of a description line, Custom when unknown.</summary>
        public static ControlType LookupByName(string name) => All.FirstOrDefault(c => c.ProgrammaticName == "ControlType." + name) ?? All[25];

        public static ControlType ComboBox => LookupByName("ComboBox");
        public static ControlType ListItem => LookupByName("ListItem");
        public static ControlType List => LookupByName("List");
        public static ControlType Table => LookupByName("Table");
        public static ControlType Tab => LookupByName("Tab");

        public string LocalizedControlType => ProgrammaticName.Substring("ControlType.".Length).ToLowerInvariant();

        public override string ToString() => ProgrammaticName;
    }
}
