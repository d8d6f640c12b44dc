/*
 * Sends text or a stored password index over a serial link to a USB key-box device and is exposed
 * to COM through a dispatch interface. The public methods check their arguments and call
 * KeyBoxInput. KeyBoxInput finds candidate COM ports through WMI by vendor and product id, asks
 * each device for its identifier, and talks only to the device whose reply equals the caller's
 * uuid. Letter case is set on the host by toggling Caps Lock with synthesized key events, and the
 * earlier Caps Lock state is put back afterwards. InputPasswordWithCheck also requires a located
 * UI element to own the foreground window before any input starts.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Ports;
using UIRobotCore;

namespace KeyBox
{
    /// <summary>
    /// COM clients reach the three operations through this interface by the fixed DispIds 1 to 3,
    /// so changing an id or the Guid breaks existing late-bound callers.
    /// </summary>
    [Guid("70CA6331-1F15-4DDF-8A23-DCCFBD081904")]
    public interface KeyBoxAuto_Interface
    {
        [DispId(1)]
        void Input(string uuid, string sText);

        [DispId(2)]
        void InputPassword(string uuid, int section);

        [DispId(3)]
        void InputPasswordWithCheck(string uuid, int section, string target);
    }

    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so COM callers see only the
    /// members of KeyBoxAuto_Interface.
    /// </summary>
    [Guid("3B87CCBA-0E07-4B16-BE4D-F93F0E6B8D13")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(KeyBoxAuto_Interface))]
    public class KeyBoxAuto : KeyBoxAuto_Interface
    {
        /// <summary>
        /// The explicit offsets give the 16-byte layout of the Win32 RECT, so it can be embedded as
        /// rectCaret in GUITHREADINFO for native calls.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct RECT
        {
            [FieldOffset(0)]
            public int left;
            [FieldOffset(4)]
            public int top;
            [FieldOffset(8)]
            public int right;
            [FieldOffset(12)]
            public int bottom;

            public RECT(int l, int t, int r, int b)
            {
                left = l;
                top = t;
                right = r;
                bottom = b;
            }

            public int Width
            {
                get { return right - left; }
            }

            public int Height
            {
                get { return bottom - top; }
            }

            /// <summary>
            /// The left and top edges are inside and the right and bottom edges are outside:
            /// RECT(0,0,10,10) contains (0,0) but not (10,5).
            /// </summary>
            public bool Contains(int x, int y)
            {
                return x >= left && x < right && y >= top && y < bottom;
            }

            public override string ToString()
            {
                return "left:" + left + ", top:" + top + "right:" + right + ", bottom:" + bottom;
            }
        }

        /// <summary>
        /// Win32 expects cbSize to hold the size of this struct before GetGUIThreadInfo is called.
        /// </summary>
        public struct GUITHREADINFO
        {
            public int cbSize; public int flags; public IntPtr hwndActive; public IntPtr hwndFocus; public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner; public IntPtr hwndMoveSize; public IntPtr hwndCaret; public RECT rectCaret;
        }

        private const int BOX_VID = 0x1205;
        private const int BOX_PID = 0x1015;

        [DllImport("user32.dll", EntryPoint = "GetKeyboardState")]
        private static extern int GetKeyboardState(byte[] pbKeyState);
        [DllImport("user32.dll", EntryPoint = "SetKeyboardState")]
        private static extern bool SetKeyboardState(byte[] lpKeyState);
        [DllImport("user32", EntryPoint = "keybd_event")]
        private static extern void keybd_event(
            byte bVk,    //虚拟键值
            byte bScan,// 一般为0
            uint dwFlags,  //这里是整数类型 0 为按下，2为释放
            uint dwExtraInfo  //这里是整数类型 一般情况下设成为 0
                                 );
        private const uint KEYEVENTF_KEYUP = 2;//键盘抬起
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "GetGUIThreadInfo", SetLastError = true)]
        private static extern bool GetGUIThreadInfo(int hThreadID, ref GUITHREADINFO lpgui);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int procId);

        /// <summary>
        /// Returns every COM port name whose Plug and Play id carries the given vendor and product
        /// ids, or an empty list when none match.
        /// </summary>
        private static List<string> GetSerialPorts(int VendorID, int ProductID)
        {
            List<string> Ports = new List<string>();
            // Each id is formatted as four uppercase hex digits, so vendor 0x1205 gives
            // "VID[_]1205"; [_] makes the WQL LIKE match a literal underscore instead of any
            // character.
            string pnpIdPattern = "'%VID[_]" + VendorID.ToString("X4") + "&PID[_]" + ProductID.ToString("X4") + "%'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort WHERE PNPDeviceID LIKE " + pnpIdPattern))
            {
                ManagementObjectCollection collection = searcher.Get();

                if (collection != null)
                {
                    foreach (ManagementObject queryObj in collection)
                    {
                        // The greedy prefix takes the last COMn in the friendly name, so "USB
                        // Serial (COM7)" gives "COM7".
                        var port = Regex.Match((queryObj["Name"] as string), @".*(COM\d+)").Groups[1].Value;
                        Ports.Add(port);
                    }
                }
                searcher.Dispose();
            }
            return Ports;
        }

        /// <summary>
        /// Returns true only after input has gone to the device whose identifier equals uuid. A
        /// pwdIndex above 0 selects a stored password; otherwise rawString is sent character by
        /// character. Ports that fail to open or report another identifier are skipped, and the
        /// first match ends the search.
        /// </summary>
        private static bool KeyBoxInput(string uuid, int pwdIndex, string rawString = null)
        {
            var ports = GetSerialPorts(BOX_VID, BOX_PID);
            foreach (var port in ports)
            {
                using (SerialPort serial = new SerialPort
                {
                    NewLine = "\r\n",
                    RtsEnable = true,
                    PortName = port,
                    BaudRate = 9600,
                    ReadTimeout = 1000
                })
                {
                    try
                    {
                        serial.Open();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        continue;
                    }
                    // The short pause comes after opening; byte 1 then asks the device for its
                    // identifier.
                    Thread.Sleep(100);
                    serial.Write(new byte[] { 1 }, 0, 1);
                    StringBuilder sb = new StringBuilder();
                    // The identifier ends at a zero byte, at 36 bytes, or at the first read
                    // timeout of 1000 ms, whichever comes first.
                    for (int i = 0; i < 36; i++)
                    {
                        try
                        {
                            int b = serial.ReadByte();
                            if (b == 0)
                            {
                                break;
                            }
                            else
                            {
                                sb.Append((char)b);
                            }
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }

                    if (uuid == sb.ToString())
                    {
                        if (pwdIndex > 0)
                        {
                            serial.Write(new byte[] { 3 }, 0, 1);  // 状态1：开始写串口流
                            // A timeout on this read is outside the handler below and leaves the
                            // method as an exception, with the using block still disposing the
                            // port.
                            serial.ReadByte(); // 把返回丢掉
                                               // 发密码索引
                            serial.Write(new byte[] { (byte)(pwdIndex - 1) }, 0, 1);
                            // localStatus mirrors the Caps Lock state this method has set, so
                            // SetCapsLock runs with check false and only when the wanted case
                            // differs.
                            bool lastStatus = CapsLockStatus;
                            var localStatus = lastStatus;
                            try
                            {
                                while (true)
                                {
                                    // Each byte from the device is written straight back to it,
                                    // and byte 4 ends the stream; byte 10 switches Caps Lock on,
                                    // any other byte switches it off. A read timeout or port error
                                    // ends the loop: Caps Lock is put back and the input fails.
                                    int b = serial.ReadByte();
                                    if (b == 4)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // 判断大小写
                                        bool csStatus = false;
                                        if (b == 10)
                                        {
                                            csStatus = true;
                                        }
                                        if (localStatus != csStatus)
                                        {
                                            SetCapsLock(csStatus, false);
                                            localStatus = csStatus;
                                        }
                                        serial.Write(new byte[] { (byte)b }, 0, 1);
                                    }
                                }
                                // Puts back the Caps Lock state seen before the stream began.
                                if (localStatus != lastStatus)
                                {
                                    SetCapsLock(lastStatus, false);
                                }
                            }
                            catch (Exception)
                            {
                                // On a timeout or port error the earlier Caps Lock state is
                                // restored before the failure is reported.
                                if (localStatus != lastStatus)
                                {
                                    SetCapsLock(lastStatus, false);
                                }
                                serial.Close();
                                return false;
                            }
                        }
                        else
                        {
                            // This branch needs a non-null rawString; Input passes an empty string
                            // for null, which sends nothing and still returns true.
                            var lastStatus = CapsLockStatus;
                            var localStatus = lastStatus;
                            foreach (var ch in rawString)
                            {
                                var b = ch;
                                bool csStatus = false;
                                // Upper-case ASCII letters are sent as lower case with Caps Lock
                                // on: 'Q' becomes 'q' with Caps Lock set. Every other character,
                                // including digits and symbols, is sent with Caps Lock off.
                                if ('A' <= ch && ch <= 'Z')
                                {
                                    csStatus = true;
                                    b = (char)('a' + (ch - 'A'));
                                }
                                if (localStatus != csStatus)
                                {
                                    SetCapsLock(csStatus, false);
                                    localStatus = csStatus;
                                }
                                // Each character goes out as a three-byte frame, command 7, the
                                // character, then 0, with a 50 ms gap between frames.
                                var data = new byte[] { 7, (byte)b, 0 };
                                serial.Write(data, 0, data.Length);
                                Thread.Sleep(50);
                            }
                            if (localStatus != lastStatus)
                            {
                                SetCapsLock(lastStatus, false);
                            }
                        }
                        serial.Close();
                        return true;
                    }
                    // The identifier did not match, so this port is closed and the next candidate
                    // is tried.
                    serial.Close();
                }
            }
            // Reached when no port opened with the matching identifier, including when WMI found
            // no ports.
            return false;
        }

        public void Input(string uuid, string sText)
        {
            // A pwdIndex of 0 takes the raw-text branch, so null or empty text types nothing.
            if (!KeyBoxInput(uuid, 0, sText ?? ""))
            {
                throw new Exception("Exception in KeyBox.Input,no device.");
            }
        }

        /// <summary>
        /// Only indexes 1 to 30 are passed on; KeyBoxInput sends them to the device as 0 to 29.
        /// </summary>
        public void InputPassword(string uuid, int section)
        {
            if (1 <= section && section <= 30)
            {
                if (!KeyBoxInput(uuid, section))
                {
                    throw new Exception("Exception in KeyBox.InputPassword,no device.");
                }
            }
            else
            {
                throw new Exception("Exception in KeyBox.InputPassword,invalid args.");
            }
        }

        /// <summary>
        /// 设置大小写状态
        /// </summary>
        /// <param name="status"></param>
        /// <param name="check"></param>
        static private void SetCapsLock(bool status, bool check = true)
        {
            // With check false the current state is not read again and the key is toggled at once;
            // each toggle waits about half a second.
            if (!check || CapsLockStatus != status)
            {
                // A press and release of the Caps Lock key make one toggle.
                keybd_event(Common.VK_CAPITAL, 0x3A, 0, 0);
                Thread.Sleep(5);
                keybd_event(Common.VK_CAPITAL, 0x3A, KEYEVENTF_KEYUP, 0);
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 获取大小写状态
        /// </summary>
        static private bool CapsLockStatus
        {
            get
            {
                // GetKeyboardState fills one byte per virtual key for the calling thread; the low
                // bit of an entry marks a toggled key and the high bit a key held down.
                byte[] KeyState = new byte[256];
                GetKeyboardState(KeyState);
                // Only the exact value 1 counts as on, so Caps Lock toggled on while the key is
                // still held down reads as off.
                return (KeyState[Common.VK_CAPITAL] == 1);
            }
        }

        /// <summary>
        /// If the element is not found, or neither of its handles is the foreground window, the
        /// method returns without sending input and without an exception.
        /// </summary>
        public void InputPasswordWithCheck(string uuid, int section, string target)
        {
            var robot = new UIRobot();
            using (var element = robot.FindElement(target,1000))
            {
                if (element != null)
                {
                    var hWnd = GetForegroundWindow();
                    if ((int)hWnd == element.GetValidHandle() || (int)hWnd == element.GetMainHandle())
                    {
                        // The section range is checked only after the window check passes, so a
                        // bad section with no matching window raises no error.
                        if (1 <= section && section <= 30)
                        {
                            if (!KeyBoxInput(uuid, section))
                            {
                                throw new Exception("Exception in KeyBox.InputPasswordWithCheck,no device.");
                            }
                        }
                        else
                        {
                            throw new Exception("Exception in KeyBox.InputPasswordWithCheck,invalid args.");
                        }
                    }
                }
            }
        }
    }
}
