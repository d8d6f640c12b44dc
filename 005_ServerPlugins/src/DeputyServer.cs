using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Net;
using System.Management;
using Accessibility;

namespace ServerPlugins
{
    public class DeputyServer {
        public static readonly DeputyServer Instance = new DeputyServer();
        private const string CLASS_NAME = "DeputyServer";
        public const int QUIT_KEY_ESC = 27;
        public const int DEFAULT_QUIT_ID = 65535;
        public int MainThreadId;
        public int CurrentDPIScale = 100;
        private int _nRecordStatus;
        private Queue _msgq;
        private OutputHandler _outputs;
        private WebSocketServer _wssv;
        private bool _bCleanUpGetWord;
        public string Language = "zh-cn";
        public string HighLightRect = "";

        private readonly object _lock = new object();

        private DeputyServer() { }

        // Properties
        public RecordStatus RecordStatus {
            get {
                lock (_lock) {
                    return (RecordStatus)_nRecordStatus;
                }
            }
            set {
                lock (_lock) {
                    _nRecordStatus = (int)value;
                }
            }
        }
        public RecordMessage CurrentRecord {
            get {
                lock (_lock) {
                    try {
                        return (RecordMessage)_msgq.Peek();
                    }
                    catch (Exception) {
                        return new RecordMessage(DEFAULT_QUIT_ID, DEFAULT_QUIT_ID, null);
                    }
                }
            }
        }
        public int CurrentConfig {
            get { return CurrentRecord.config; }
        }
        public int CurrentCommand {
            get { return CurrentRecord.command; }
        }

        // methods
        public void AppendRecord(RecordMessage msg, bool bClear = true) {
            lock (_lock) {
                if (bClear && _msgq.Count > 0) {
                    _msgq.Clear();
                }
                _msgq.Enqueue(msg);
            }
        }
        public void RemoveRecord() {
            lock (_lock) {
                if (_msgq.Count > 0) {
                    _msgq.Dequeue();
                }
            }
        }
        public void AppendOutputHandler(OutputHandler h) {
            lock (_lock) {
                _outputs += h;
            }
        }
        public void RemoveAllHandlers() {
            lock (_lock) {
                if (_outputs != null) {
                    Delegate[] dels = _outputs.GetInvocationList();
                    if (dels != null) {
                        foreach (OutputHandler del in dels) {
                            _outputs -= del;
                        }
                    }
                }
            }
        }
        public void PostMessage(uint Msg, int wParam, int lParam) {
            User32.PostThreadMessage(MainThreadId, Msg, wParam, lParam);
        }
        // Record
        public void OutputAndQuit(string s, bool q) {
            if (_outputs?.Invoke(s) ?? false)
            {
                if (q) {
                    PostMessage(1280, 0, 0);
                }
            }
            else {
                PostMessage(1280, 0, 0);
            }
        }
        public void QuitDirectly(int status = 0, string expString = null) {
            RecordMessage rmsg = CurrentRecord;
            rmsg.result["Status"] = status;
            rmsg.result["Action"] = "exit";
            if (status != 0 && !String.IsNullOrEmpty(expString)) {
                rmsg.result["ErrorString"] = expString;
            }
            OutputAndQuit(JsonConvert.SerializeObject(rmsg.result), true);
        }
        // Server Inside
        public bool OnStart(int tid, int port, int dpiScale) {
            Logger.Instance.D(CLASS_NAME, "Final port = " + port);
            MainThreadId = tid;
            CurrentDPIScale = dpiScale;
            RecordStatus = RecordStatus.RecordStatusStop;
            _msgq = new Queue();
            try {
                // server
                _wssv = new WebSocketServer(IPAddress.Loopback, port);
                _wssv.AddWebSocketService<WSRecorder>("/Recorder");
                _wssv.AddWebSocketService<WSEngine>("/Engine");
                _wssv.AddWebSocketService<WSEncryptor>("/Encryptor");
                _wssv.AddWebSocketService<WSUtils>("/Utils");
                _wssv.AddWebSocketService<WSExplorer>("/Explorer");
                _wssv.Start();
            } catch (System.Exception ex) {
                Logger.Instance.E(CLASS_NAME, ex.Message);
                return false;
            }
            return true;
        }
        public void OnStop() {
            // server
            _wssv.Stop();
        }
        public void OnRecordBegin() {
            RecordStatus = RecordStatus.RecordStatusDesktop;
            if (CurrentRecord.command == (int)RecordCommands.RecordText) {
                GetWord.Instance.Startup();
                _bCleanUpGetWord = true;
            }
        }
        public void OnRecordEnd() {
            RecordStatus = RecordStatus.RecordStatusStop;
            lock (_lock) {
                _msgq.Clear();
            }
            RemoveAllHandlers();
            if (_bCleanUpGetWord) {
                _bCleanUpGetWord = false;
                GetWord.Instance.Shutdown();
            }
        }
        public void OnClick(int x, int y, int iStartX, int iStartY) {
            string msgInserted = "";
            try {
                RecordMessage rmsg = CurrentRecord;
                if (rmsg.OnClick(x, y, iStartX, iStartY, RecordStatus, ref msgInserted)) {
                    OutputAndQuit(JsonConvert.SerializeObject(rmsg.result), rmsg.command != (int)RecordCommands.Record);
                }
            } catch (System.Exception ex) {
                Console.WriteLine(ex);
                Logger.Instance.E(CLASS_NAME, ex.Message);
                Match match = Regex.Match(ex.ToString(), @"%EltaRenExp:(\w+)%", RegexOptions.Multiline);
                if (match != null && match.Groups.Count > 1) {
                    QuitDirectly(1, msgInserted + "," + match.Groups[1].Value);
                }
                else {
                    QuitDirectly(1);
                }
            }
        }
        public void OnRightClick(int x, int y) {
            string msgInserted = "";
            try {
                RecordMessage rmsg = CurrentRecord;
                if (rmsg.OnRightClick(x, y, RecordStatus, ref msgInserted)) {
                    OutputAndQuit(JsonConvert.SerializeObject(rmsg.result), rmsg.command != (int)RecordCommands.Record);
                }
            } catch (System.Exception ex) {
                Console.WriteLine(ex);
                QuitDirectly(1);
            }
        }
        public void OnKey(int k) {
            if (k == QUIT_KEY_ESC) {
                QuitDirectly();
                return;
            }
            string msgInserted = "";
            try {
                RecordMessage rmsg = CurrentRecord;
                if (rmsg.OnKey(k, RecordStatus, ref msgInserted)) {
                    OutputAndQuit(JsonConvert.SerializeObject(rmsg.result), rmsg.command != (int)RecordCommands.Record);
                }
            } catch (System.Exception ex) {
                Console.WriteLine(ex);
                QuitDirectly(1);
            }
        }
        // Browser
        public void OnEnterSupportModules(IntPtr hWnd, string className) {
            string rootClassName = null;
            IntPtr hRootWnd = User32.GetAncestor(hWnd, User32.GA_ROOTOWNER);
            if (hRootWnd != hWnd) {
                StringBuilder strRootClassName = new StringBuilder(256);
                User32.GetClassName(hRootWnd, strRootClassName, 256);
                rootClassName = strRootClassName.ToString();
            }

            foreach (string ieClass in PluginManager.IEClasses) {
                string pattern = "^" + Regex.Escape(ieClass).Replace("\\*", ".*").Replace("\\?", ".");
                if (Regex.IsMatch(className, pattern) || (rootClassName != null && Regex.IsMatch(rootClassName, pattern))) {
                    RecordStatus = RecordStatus.RecordStatusBrowserIE;
                    BrowserIEObject._hBrowserHandle = (int)hWnd;
                    return;
                }
            }
            foreach (string uiaClass in PluginManager.UIAClasses) {
                string pattern = "^" + Regex.Escape(uiaClass).Replace("\\*", ".*").Replace("\\?", ".");
                if (Regex.IsMatch(className, pattern) || (rootClassName != null && Regex.IsMatch(rootClassName, pattern))) {
                    RecordStatus = RecordStatus.RecordStatusDesktopUIA;
                    return;
                }
            }

            // plugin
            User32.GetWindowThreadProcessId(hWnd, out int nRemoteProcessId);
            string remoteProcessName = Process.GetProcessById(nRemoteProcessId).ProcessName;
            for (int i = 0; i < PluginManager.Modules.Count; ++i) {
                if (PluginManager.Modules[i].ProcessFilter.Split(new char[] { ',' }).Contains(remoteProcessName)) {
                    foreach (string k in PluginManager.Modules[i].KeyClasses) {
                        string pattern = "^" + Regex.Escape(k).Replace("\\*", ".*").Replace("\\?", ".");
                        if (Regex.IsMatch(className, pattern) || (rootClassName != null && Regex.IsMatch(rootClassName, pattern))) {
                            RecordStatus = RecordStatus.RecordStatusPluginBegin + i;
                            PluginTemplateObject._hBrowserHandle = (int)hWnd;
                            return;
                        }
                    }
                }
            }
        }
        public void OnLeaveSupportModules(IntPtr hWnd, string className) {
            RecordStatus = RecordStatus.RecordStatusDesktop;
        }
        public bool GetDesktopHighLightRect(int x, int y, ref int left, ref int top, ref int width, ref int height) {
            try {
                using (DesktopObject d = new DesktopObject(x, y, x, y)) {
                    Rect rect = d.MovedRectangleOfScreen;
                    left   = (int)rect.Left;
                    top    = (int)rect.Top;
                    width  = (int)rect.Width;
                    height = (int)rect.Height;
                }
            } catch (System.Exception ex) {
                Console.WriteLine(ex);
            }
            return true;
        }
        public bool GetDesktopUIAHighLightRect(int x, int y, ref int left, ref int top, ref int width, ref int height) {
            try {
                Rect rect = new DesktopUIAObject(x, y, x, y).BoundingRectangleOfScreen;
                left   = (int)rect.Left;
                top    = (int)rect.Top;
                width  = (int)rect.Width;
                height = (int)rect.Height;
            } catch (System.Exception ex) {
                Console.WriteLine(ex);
            }
            return true;
        }
        public bool GetIEHighLightRect(int x, int y, ref int left, ref int top, ref int width, ref int height) {
            IntPtr hWnd = User32.WindowFromPhysicalPoint(x, y);
            string szInfo = BrowserIEObject.ElementRectFromPoint(hWnd, x, y);
            if (!String.IsNullOrEmpty(szInfo)) {
                try {
                    JObject jobj = JObject.Parse(szInfo);
                    if ((int)jobj["width"] != 0)
                    {
                        left   = (int)jobj["x"];
                        top    = (int)jobj["y"];
                        width  = (int)jobj["width"];
                        height = (int)jobj["height"];
                        return true;
                    }
                } catch (System.Exception) { }
            }
            User32.RECT rct = new User32.RECT();
            User32.GetWindowRect(hWnd, ref rct);
            left   = rct.left;
            top    = rct.top;
            width  = rct.right - rct.left;
            height = rct.bottom - rct.top;

            return true;
        }
        public bool GetPluginHighLightRect(int x, int y, ref int left, ref int top, ref int width, ref int height) {
            // plugin
            if (RecordStatus >= RecordStatus.RecordStatusPluginBegin) {
                int nIndex = RecordStatus - RecordStatus.RecordStatusPluginBegin;
                IntPtr hWnd = User32.WindowFromPhysicalPoint(x, y);
                try {
                    string szInfo = PluginManager.Modules[nIndex].ElementRectFromPoint(hWnd, x, y);
                    if (!String.IsNullOrEmpty(szInfo)) {
                        JObject jobj = JObject.Parse(szInfo);
                        left   = (int)jobj["x"];
                        top    = (int)jobj["y"];
                        width  = (int)jobj["width"];
                        height = (int)jobj["height"];
                    }
                    else {
                        throw new System.Exception("no support");
                    }
                } catch (System.Exception ex) {
                    Console.WriteLine(ex);
                    QuitDirectly(1, PluginManager.GetModuleNameByIndex(nIndex) + ",PluginNotInstallOrStopped");
                }
                // mixed mode check
                StringBuilder strClassName = new StringBuilder(256);
                User32.GetClassName(hWnd, strClassName, 256);
                string className = strClassName.ToString();
                string rootClassName = null;
                IntPtr hRootWnd = User32.GetAncestor(hWnd, User32.GA_ROOT);
                if (hRootWnd != hWnd) {
                    StringBuilder strRootClassName = new StringBuilder(256);
                    User32.GetClassName(hRootWnd, strRootClassName, 256);
                    rootClassName = strRootClassName.ToString();
                }
                bool bMatch = false;
                foreach (string k in PluginManager.Modules[nIndex].MixedModeClasses) {
                    string pattern = "^" + Regex.Escape(k).Replace("\\*", ".*").Replace("\\?", ".");
                    if (Regex.IsMatch(className, pattern) || (rootClassName != null && Regex.IsMatch(rootClassName, pattern))) {
                        bMatch = true;
                        break;
                    }
                }

                if (bMatch) {
                    IAccessible accObj;
                    object varChild;
                    int nLeft = 0, nTop = 0, nWidth = 0, nHeight = 0;
                    try {
                        DesktopUtils.AAElementFromPointWrapper(hWnd, x, y, 3, out accObj, out varChild, out nLeft, out nTop, out nWidth, out nHeight);
                        if (nWidth <= width && nHeight <= height) {
                            RecordStatus = RecordStatus.RecordStatusDesktop;
                            left   = nLeft;
                            top    = nTop;
                            width  = nWidth;
                            height = nHeight;
                        }
                    } catch (System.Exception) { }
                }

            }
            return true;
        }
    }
}
