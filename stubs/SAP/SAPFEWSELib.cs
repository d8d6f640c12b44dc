// Stand-in for the SAP GUI scripting interop assembly (SAPFEWSELib, the scripting objects of a
// running SAP GUI): the interfaces and members SapControl calls, nothing else. SAP GUI is not on
// this machine, so nothing here hands out an application, connection, session or component.
using System.Collections;

namespace SAPFEWSELib
{
    public interface GuiApplication
    {
        IEnumerable Connections { get; }
    }

    public interface GuiConnection
    {
        IEnumerable Sessions { get; }
    }

    public interface GuiSession
    {
        GuiComponent FindById(string id);
    }

    public interface GuiComponent
    {
        string Type { get; }
    }

    public interface GuiGridView : GuiComponent
    {
        void SetCurrentCell(int row, string column);
    }

    public interface GuiButton : GuiComponent
    {
        void Press();
    }

    public interface GuiRadioButton : GuiComponent
    {
        void Select();
    }

    public interface GuiCheckBox : GuiComponent
    {
        bool Selected { get; set; }
    }
}
