using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;



namespace ServerPlugins
{
    abstract class RecordObject
    {
        public const int MAX_TREE_DEPTH = 50;
        // properties
        public abstract JObject Selector { get; }
        protected abstract JObject WindowSelector   { get; }
        protected abstract JArray  Items            { get; }
        protected abstract JObject Point            { get; }
        protected abstract JObject Rect             { get; }
        protected abstract String  Content          { get; }

        public abstract String ApplicationPath      { get; }
        public abstract Rect WindowRegion           { get; }
        public abstract IntPtr WindowHandle         { get; }
        public abstract int X                       { get; }
        public abstract int Y                       { get; }
        public abstract Rect SelectedRegion         { get; }
        public abstract Rect BoundingRectangleOfScreen { get; }
        public abstract String NodeName             { get; }
        public abstract String NodeType             { get; }
        public abstract IntPtr NodeHandle           { get; }

        public abstract List<RecordObject> Children { get; }
        public abstract List<RecordObject> Ancestors { get; }

        // methods
        public abstract JObject GetAttributeMap(bool bGetAll);
        public abstract JObject RebuildSelector(JObject jSelector);
        public abstract bool Validate(JObject jSelector);

        // methods of all class
        public virtual bool BuildClickRecord(int command, int config, string captureSavePath, ref JObject result)
        {
            JObject ext = new JObject();

            if (command == (int)RecordCommands.RecordWindow ||
                command == (int)RecordCommands.RecordWindowClick)
            {
                result["Selector"] = WindowSelector;

                if (captureSavePath != null)
                {
                    Console.WriteLine("window capture");

                    if (X != -1 && Y != -1)
                    {
                    if (this.ScreenShot(captureSavePath, this.WindowRegion))
                        {
                            ext["img_path"] = Path.GetFullPath(captureSavePath);
                        }
                    }
                }

                Console.WriteLine("capture OK");

                ext["app_path"] = ApplicationPath;
                result["Ext"] = ext;
                result["Action"] = "click";

                Console.WriteLine("window OK");

                return true;
            }
            if(command == (int)RecordCommands.RecordRegion ||
               command == (int)RecordCommands.RecordScreenRegion ||
               command == (int)RecordCommands.RecordImage)
            {
                try
                {                    
                    result["Selector"] = WindowSelector;

                    if (captureSavePath != null)
                    {
                        if (X != -1 && Y != -1)
                        {
                            Console.WriteLine("rect capture");

                        if (command == (int)RecordCommands.RecordImage && SelectedRegion != System.Windows.Rect.Empty && this.ScreenShot(captureSavePath, SelectedRegion, true))
                            {
                                ext["img_path"] = Path.GetFullPath(captureSavePath);
                            }
                            else
                            {
                                Console.WriteLine(SelectedRegion);
                            if (SelectedRegion != System.Windows.Rect.Empty && this.ScreenShot(captureSavePath, SelectedRegion))
                                {
                                    ext["img_path"] = Path.GetFullPath(captureSavePath);
                                }
                                else if (this.ScreenShot(captureSavePath, this.WindowRegion))
                                {
                                    ext["img_path"] = Path.GetFullPath(captureSavePath);
                                }
                            }
                        }
                    }

                    ext["point"] = Point;
                    JObject rectangle = new JObject();
                    var selectedRegion = SelectedRegion;
                    var windowregion = WindowRegion;
                    if (selectedRegion == System.Windows.Rect.Empty) {
                        rectangle["x"] = 0;
                        rectangle["y"] = 0;
                        rectangle["width"] = (int)windowregion.Width;
                        rectangle["height"] = (int)windowregion.Height;
                    } else {
                        rectangle["x"] = (int)(selectedRegion.Left - windowregion.Left);
                        rectangle["y"] = (int)(selectedRegion.Top - windowregion.Top);
                        rectangle["width"] = (int)selectedRegion.Width;
                        rectangle["height"] = (int)selectedRegion.Height;
                    }
                    ext["rect"] = rectangle;

                    if (command == (int)RecordCommands.RecordScreenRegion)
                    {
                        User32.SIZE screenSize = Common.ScreenSize;
                        if (selectedRegion == System.Windows.Rect.Empty)
                            selectedRegion = new Rect(0, 0, screenSize.cx, screenSize.cy);
                        rectangle["x"] = (int)selectedRegion.Left;
                        rectangle["y"] = (int)selectedRegion.Top;
                        rectangle["width"] = (int)selectedRegion.Width;
                        rectangle["height"] = (int)selectedRegion.Height;
                        ext["rect"] = rectangle;
                        JObject resolution = new JObject();
                        resolution["width"] = screenSize.cx;
                        resolution["height"] = screenSize.cy;
                        ext["resolution"] = resolution;
                    }

                    result["Ext"] = ext;
                    result["Action"] = "click";
                }
                catch(Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                return true;
            }

            ext["point"] = Point; 

            if (captureSavePath != null)
            {
                Console.WriteLine("capture");

                if (X != -1 && Y != -1)
                {
                if (this.ScreenShot(captureSavePath, this.BoundingRectangleOfScreen))
                    {
                        ext["img_path"] = Path.GetFullPath(captureSavePath);
                    }
                }
            }
            //          鼠标单击选择，单击选择录制配置的并且有子元素就录制子元素信息
            if (command == (int)RecordCommands.RecordElement)
            {
                if ((config & 0x0020) == 0x0020)
                {
                    JArray list = Items;
                    if (list != null)
                    {
                        ext["list_items"] = list;
                    }
                }
            }
            else if (command == (int)RecordCommands.RecordText)
            {
                ext["rect"] = Rect;                
                ext["text"] = Content;

                string word = GetWord.Instance.Text;
                if (!string.IsNullOrEmpty(word))
                {
                    ext["text"] = word;
                }
            }

            result["Selector"] = Selector;
            result["Ext"] = ext;
            result["Action"] = "click";

            return true;
        }

        public virtual bool BuildRightClickRecord(int command, ref JObject result)
        {
            if (command == (int)RecordCommands.Record)
            {
                JObject ext = new JObject();
                ext["point"] = Point;

                result["Selector"] = Selector;
                result["Ext"] = ext;
                result["Action"] = "right_click";

                return true;
            }
            return false;
        }

        public virtual bool BuildKeyRecord(int command, int keyCode, ref JObject result)
        {
            if (command == (int)RecordCommands.Record)
            {
                JObject ext = new JObject();
                ext["key_code"] = keyCode;
                ext["key_modifiers"] = GetKeyModifiers();

                result["Selector"] = Selector;
                result["Ext"] = ext;
                result["Action"] = "key_press";

                return true;
            }
            return false;
        }

        public virtual void Active()
        {
            if (User32.IsIconic(WindowHandle))
            {
                User32.ShowWindow(WindowHandle, User32.ShowWindowCommands.Restore);
                System.Threading.Thread.Sleep(100);
            }
            else
            {
                // use SetWindowPos to move window in front of the others.
                if (User32.GetForegroundWindow() != WindowHandle)
                {
                    IntPtr hWndTopMost = new IntPtr(-1);
                    IntPtr hWndNoTopMost = new IntPtr(-2);
                    long WS_EX_TOPMOST = 0x00000008L;
                    long dwExStyle = User32.GetWindowLong(WindowHandle, User32.GWL_EXSTYLE);

                    User32.SetWindowPos(WindowHandle, hWndTopMost, 0, 0, 0, 0,
                        User32.SWP_NOMOVE | User32.SWP_NOSIZE);

                    if((dwExStyle & WS_EX_TOPMOST) != WS_EX_TOPMOST)
                    {
                        User32.SetWindowPos(WindowHandle, hWndNoTopMost, 0, 0, 0, 0,
                            User32.SWP_NOMOVE | User32.SWP_NOSIZE);
                    }
                }
            }
        }

        public JArray GetKeyModifiers()
        {
            JArray mods = new JArray();

            if (User32.GetKeyState((int)Keys.ShiftKey) < 0) mods.Add("Shift");
            if (User32.GetKeyState((int)Keys.ControlKey) < 0) mods.Add("Ctrl");
            if (User32.GetKeyState((int)Keys.Menu) < 0) mods.Add("Alt");
            if (User32.GetKeyState((int)Keys.LWin) < 0 ||
                User32.GetKeyState((int)Keys.RWin) < 0) mods.Add("Win");

            return mods;
        }

        public bool ScreenShot(string imagePath, Rect regionRect, bool bUseCache = false)
        {
            try
            {
                /* create file dir and rename empty file name */
                string dir = Path.GetDirectoryName(imagePath);
                if (dir.Length > 0 && Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }
                string name = Path.GetFileName(imagePath);
                if (name == null || name.Length == 0)
                {
                    name = "0.png";
                }
                if (bUseCache && File.Exists(".\\ScreenCache.png"))
                {
                    using (Image bakImage = Image.FromFile(".\\ScreenCache.png", false))
                    {
                        Bitmap sample = (Bitmap)bakImage;
                        using (Bitmap probe = sample.Clone(new System.Drawing.Rectangle((int)regionRect.X, (int)regionRect.Y, (int)regionRect.Width, (int)regionRect.Height), sample.PixelFormat))
                        {
                            probe.Save(Path.Combine(dir, name), Common.GuessImageFormat(name));
                        }
                    }

                    return true;
                }

                /* screen shot and save image to disk */
                Bitmap screenImage = new Bitmap((int)regionRect.Width, (int)regionRect.Height);
                using (Graphics memoryGraphics = Graphics.FromImage(screenImage))
                {
                    memoryGraphics.CompositingQuality = CompositingQuality.HighQuality;

                    Graphics deskTopGraphics = Graphics.FromHwnd(System.IntPtr.Zero);
                    IntPtr dc1 = deskTopGraphics.GetHdc();
                    IntPtr dc2 = memoryGraphics.GetHdc();
                    GDI32.BitBlt(dc2, 0, 0, (int)regionRect.Width, (int)regionRect.Height,
                    dc1, (int)regionRect.Left, (int)regionRect.Top,
                    GDI32.TernaryRasterOperations.SRCCOPY | GDI32.TernaryRasterOperations.CAPTUREBLT);
                    memoryGraphics.ReleaseHdc(dc2);
                    deskTopGraphics.ReleaseHdc(dc1);
                }

                screenImage.Save(Path.Combine(dir, name), Common.GuessImageFormat(name));
                screenImage.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        public static string ShortString(string s)
        {
            return ((s != null) && (s.Length > 16)) ? (s.Substring(0, 15) + "...") : s;
        }
    }
}
