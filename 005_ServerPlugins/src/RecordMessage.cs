using System;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// One record request: its command (RecordCommands) and config bits, where a capture is saved,
    /// and the result JSON that is output when it is done. The click, right click or key is turned
    /// into the RecordObject of what the recorder points at, which builds the result.
    /// </summary>
    public class RecordMessage
    {
        public int command;
        public int config;
        public string captureSavePath;
        public JObject result = new JObject();

        public RecordMessage(int command, int config, string captureSavePath)
        {
            this.command = command;
            this.config = config;
            this.captureSavePath = captureSavePath;
            result["Status"] = 0;
        }

        // msgInserted names the part that failed, for the error string of QuitDirectly.
        private static RecordObject Target(RecordStatus status, int x, int y, int iStartX, int iStartY, ref string msgInserted)
        {
            switch (status)
            {
                case RecordStatus.RecordStatusDesktop:
                    msgInserted = "desktop";
                    return new DesktopObject(x, y, iStartX, iStartY);
                case RecordStatus.RecordStatusDesktopUIA:
                    msgInserted = "uia";
                    return new DesktopUIAObject(x, y, iStartX, iStartY);
                case RecordStatus.RecordStatusBrowserIE:
                    msgInserted = "ie";
                    return new BrowserIEObject(x, y, iStartX, iStartY);
                case RecordStatus.RecordStatusStop:
                    throw new InvalidOperationException("not recording");
                default:
                    int index = status - RecordStatus.RecordStatusPluginBegin;
                    msgInserted = PluginManager.GetModuleNameByIndex(index);
                    return new PluginTemplateObject(PluginManager.Modules[index], x, y, iStartX, iStartY);
            }
        }

        public bool OnClick(int x, int y, int iStartX, int iStartY, RecordStatus status, ref string msgInserted)
        {
            return Target(status, x, y, iStartX, iStartY, ref msgInserted).BuildClickRecord(command, config, captureSavePath, ref result);
        }

        public bool OnRightClick(int x, int y, RecordStatus status, ref string msgInserted)
        {
            return Target(status, x, y, x, y, ref msgInserted).BuildRightClickRecord(command, ref result);
        }

        // A key goes to the focused element: (-1, -1).
        public bool OnKey(int k, RecordStatus status, ref string msgInserted)
        {
            return Target(status, -1, -1, 0, 0, ref msgInserted).BuildKeyRecord(command, k, ref result);
        }
    }
}
