/*
 * Attaches to a running SAP GUI through its scripting engine and wraps one screen element, located
 * by its full id, so that callers can click it or call its methods by name. The constructor
 * resolves the connection and the session from the id before looking the element up. Every later
 * call works on that stored component.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SAPFEWSELib;

namespace FenvaNix
{
    class SapControl
    {
		private object _sapGuiAuto = null;
		private GuiApplication _application = null;
		private GuiConnection _connection = null;
		private GuiSession _session = null;
        private GuiComponent _component = null;

		/// <summary>
		/// True for any component whose type is "GuiShell"; Click then treats it as a grid view.
		/// </summary>
		public bool isTable
        {
            get { return _component.Type == "GuiShell"; }
        }

        public SapControl(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                Console.WriteLine("#### sap id error.");
            }

			// With a limit of 6 parts, an id such as "/app/con[0]/ses[1]/wnd[0]/usr/x" splits into
			// "", "app", "con[0]", "ses[1]", "wnd[0]" and "usr/x", so the indices come from parts
			// 2 and 3.
			string[] idSegments = id.Split(new char[] { '/' }, 6);
            // Takes the text between the 4-character prefix and the last ']': for "con[0]" that is
            // Substring(4, 5 - 4), which is "0".
            int connectionIndex = int.Parse(idSegments[2].Substring(4, idSegments[2].LastIndexOf(']') - 4));
            int sessionIndex = int.Parse(idSegments[3].Substring(4, idSegments[3].LastIndexOf(']') - 4));

			SapROTWr.CSapROTWrapper sapROTWrapper = (SapROTWr.CSapROTWrapper)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("62341062-29BC-4DCE-A87A-DC0CB19BF230")));
			
			// The scripting engine is reached by late binding because the running-object-table
			// entry is returned as a plain object.
			_sapGuiAuto = sapROTWrapper.GetROTEntry("SAPGUI");
			_application = _sapGuiAuto.GetType().InvokeMember("GetScriptingEngine",
			System.Reflection.BindingFlags.InvokeMethod,
			null,
			_sapGuiAuto,null) as GuiApplication;
			_connection = _application.Connections.Cast<GuiConnection>().ToList()[connectionIndex];
			_session = _connection.Sessions.Cast<GuiSession>().ToList()[sessionIndex];
			_component = _session.FindById(id);
        }

      	/// <summary>
      	/// Any exception becomes a null result, so callers see the same value for a failed call and
      	/// for a method that returns null.
      	/// </summary>
      	public object Invoke(string method, object[] args)
        {
            try
            {
                return _component.GetType().InvokeMember(method,
                    BindingFlags.InvokeMethod,
                    null,
                    _component,
                    args);
            }
            catch (Exception)
            {
            }
            return null;
        }
		public void Click(int row = -1, string col = null)
        {
            try
            {
                // A cell is selected only when both row and col are given. Otherwise the
                // component's type chooses the action.
                if (row != -1 && col != null && isTable)
                {
                    (_component as GuiGridView).SetCurrentCell(row, col);
                }
                else if(_component.Type == "GuiButton")
                {
                    (_component as GuiButton).Press();
                }
                else if(_component.Type == "GuiRadioButton")
                {
                    (_component as GuiRadioButton).Select();
                }
                else if (_component.Type == "GuiCheckBox")
                {
                    GuiCheckBox checkBox = (_component as GuiCheckBox);
                    // Each click toggles the checkbox rather than setting it.
                    checkBox.Selected = !checkBox.Selected;
                }
                else
                {
                    // Any other type only receives focus.
                    _component.GetType().InvokeMember("SetFocus",
                        BindingFlags.InvokeMethod,
                        null,
                        _component,
                        null);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public GuiComponent Component { get { return _component; } }
    }
}
