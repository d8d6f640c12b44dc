/*
 * Runs text recognition through a separate helper process and turns its reply into words with
 * their screen rectangles. Invoke finds the helper by a named mutex; if that is missing it kills
 * stray GetWord_x64 processes, starts GetWordProxy.exe and waits for its ready event. Each
 * exchange writes the command under the mutex into a named memory-mapped file, sets a request
 * event, then waits for a response event and reads the reply from the same mapping.
 * GetRectStringLocationRemote sends command 1 and parses the JSON lines, and Dispose sends command
 * 0 to make a helper it started exit. StringWithLocation sorts words into rows, then left to
 * right.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO.MemoryMappedFiles;
using System.Drawing;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UIRobotCore
{
    // 带坐标的文字
    public struct StringWithLocation : IComparable
    {
        public StringWithLocation(string s, Rectangle r)
        {
            str = s;
            loc = r;
        }

        /// <summary>
        /// o must be a boxed StringWithLocation or the cast throws. Bottoms within 2 pixels count
        /// as one row: bottoms 100 and 102 compare by Left, while bottoms 100 and 110 give -10, so
        /// the upper word sorts first.
        /// </summary>
        public int CompareTo(object o)
        {
            StringWithLocation p = (StringWithLocation)o;

            if (Math.Abs(loc.Bottom - p.loc.Bottom) <= 2)  // 认为在同一行上，从左向右排列
            {
                return loc.Left - p.loc.Left;
            }
            else
            {
                return loc.Bottom - p.loc.Bottom;  // 否则从上到下
            }
        }

        public Rectangle loc;
        public string str;
    }

    // get word proxy object
    public class GetWordObject : IDisposable
    {
        /// <summary>
        /// The constructor is private, so this shared instance is the only one, and all callers
        /// share one helper process.
        /// </summary>
        public static readonly GetWordObject Instance = new GetWordObject();

        /// <summary>
        /// Set only when Invoke starts the helper itself; Dispose checks it to decide whether to
        /// send the exit command.
        /// </summary>
        private Process _process;  // 内部调用的进程，只做字符串识别用
        private bool _isDisposed = false;  // To detect redundant calls

        private GetWordObject()
        {
            _process = null;
        }

        // 发送命令并取返回值
        private string Invoke(Int32 command, string commandArgs, bool bCreate = true)  // bCreate用于强制创建GetWordProxy进程
        {
            // int nCmd是命令编号；string strArgs为用于描述命令的JSON字符串
            Mutex mtx = null;
            // An existing mutex is taken as proof that the helper is running, so no process is
            // started and the existing one is reused.
            if (!Mutex.TryOpenExisting("eltaren_getword_mutex", out mtx))
            {
                if (bCreate)
                {
                    Logger.Instance.D("GetWordObject", "clear getword");
                    try
                    {
                        // Leftover helper processes are killed before a new start; any failure
                        // while listing or killing is ignored.
                        var procs = Process.GetProcesses();
                        foreach (var proc in procs)
                        {
                            if (proc.ProcessName == "GetWord_x64")
                            {
                                proc.Kill();
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }

                    Logger.Instance.D("GetWordObject", "create getword process");
                    _process = new Process();
                    try
                    {
                        // The ready event is created before the process starts, so a signal the
                        // helper sends early is not lost.
                        using(EventWaitHandle evt = new EventWaitHandle(false, EventResetMode.AutoReset, "eltaren_getword_ready_event"))
                        {
                            // The helper is expected in the same folder as the current executable.
                            string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                            const string proxy_path = "GetWordProxy.exe";

                            _process.StartInfo.FileName = path + "\\" + proxy_path;
                            _process.Start();

                            // If the helper does not signal within 3 seconds, mtx stays null and
                            // Invoke falls through to return an empty string.
                            if (evt.WaitOne(3000))
                            {
                                mtx = Mutex.OpenExisting("eltaren_getword_mutex");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed start gives the same empty result as "no text found".
                        Console.WriteLine(e.Message);
                        return "";
                    }
                }
            }

            Logger.Instance.D("GetWordObject", "mutex=" + mtx);

            if (mtx != null)
            {
                // 和GetWordProxy进程通信，将命令传送过去
                using (mtx)
                using (var mmf = MemoryMappedFile.OpenExisting("eltaren_getword_ipc"))
                {
                    // Request layout from offset 0: Int32 command, Int32 byte length, then the
                    // UTF-8 argument bytes.
                    mtx.WaitOne();
                    using (var viewStream = mmf.CreateViewStream())
                    {
                        BinaryWriter binWriter = new BinaryWriter(viewStream);
                        // 开始写入数据
                        binWriter.Write(command);  // Write Command
                        byte[] commandArgsBytes = Encoding.UTF8.GetBytes(commandArgs);
                        binWriter.Write(commandArgsBytes.Length);  // 命令描述数据的长度
                        binWriter.Write(commandArgsBytes);   // 命令描述
                                                              // 写入结束
                    }
                    // The mutex must be released before the request event is set, otherwise the
                    // helper could not take it to read the request.
                    mtx.ReleaseMutex();
                    // 写入命令后，再设置一个Event通知GetWordProxy进程执行
                    using (var evt = EventWaitHandle.OpenExisting("eltaren_getword_request_event"))
                    {
                        evt.Set();
                    }

                    // Command 0 expects no reply, so Invoke returns without waiting; this is what
                    // Dispose uses.
                    if (command == 0)
                        return "";

                    // 等待Response的回应
                    using (var evt = EventWaitHandle.OpenExisting("eltaren_getword_response_event"))
                    {
                        // After 10 seconds without a response, the method skips the read and
                        // returns an empty string.
                        if (evt.WaitOne(10000))
                        {
                            string strRes = "";
                            // 查询结果
                            mtx.WaitOne();
                            // The reply overwrites the request area: Int32 error flag, Int32
                            // length, then UTF-8 text. A nonzero flag or a length of 0 gives an
                            // empty string.
                            using (var viewStream = mmf.CreateViewStream(0, 4194304))  // 0~4MB为Response，返回数据的区域
                            {
                                // 开始读取数据
                                BinaryReader binReader = new BinaryReader(viewStream);
                                Int32 b_error = binReader.ReadInt32();
                                if (b_error == 0)
                                {
                                    Int32 strRes_length = binReader.ReadInt32();   // 返回数据的长度
                                    if (strRes_length > 0)
                                        strRes = Encoding.UTF8.GetString(binReader.ReadBytes(strRes_length));  // 返回JSON或者Rectangle结构的数据

                                }
                            }
                            mtx.ReleaseMutex();
                            Logger.Instance.D("GetWordObject", "#" + strRes);
                            return strRes;
                        }
                    }
                }
            }

            return "";
        }

        // 返回按位置信息组织的所有字符串 - Remoting
        public List<StringWithLocation[]> GetRectStringLocationRemote(IntPtr hWnd, int x, int y, int w, int h)
        {
            // The arguments travel as the JSON array [hWnd, x, y, w, h], with the handle widened
            // to a 64-bit number.
            JArray args = new JArray();
            args.Add((Int64)hWnd);
            args.Add(x);
            args.Add(y);
            args.Add(w);
            args.Add(h);
            string strCommandArgs = JsonConvert.SerializeObject(args);

            // GetWordProxy进行处理
            string str = Invoke(1, strCommandArgs);

            List<StringWithLocation[]> res = new List<StringWithLocation[]>();

            // 解析JSON数组
            if (!string.IsNullOrEmpty(str))
            {
                // The reply must be an array of lines, each an array of {"word",
                // "rect":{"x","y","w","h"}}, or the casts throw. For example,
                // [[{"word":"OK","rect":{"x":10,"y":5,"w":20,"h":12}}]] gives one line with one
                // word.
                var lines = JArray.Parse(str);
                foreach (var j_line in lines)
                {
                    List<StringWithLocation> line = new List<StringWithLocation>();
                    var tokens = (JArray)j_line;
                    foreach (var j_token in tokens)
                    {
                        var j_word = (JObject)j_token;
                        string text = (string)j_word["word"];
                        var j_rect = (JObject)j_word["rect"];
                        // Rectangle takes width and height, so Bottom is y+h (17 in the example
                        // above), which is the value CompareTo groups rows by.
                        Rectangle rc = new Rectangle((int)j_rect["x"], (int)j_rect["y"], (int)j_rect["w"], (int)j_rect["h"]);
                        var item = new StringWithLocation(text, rc);
                        line.Add(item);
                    }
                    // Lines and words keep the order the helper sent; nothing is sorted here.
                    res.Add(line.ToArray());
                }
            }

            return res;
        }

        #region IDisposable Support

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // The flag makes a second call to Dispose do nothing, whether it comes from the
            // finalizer or is made directly.
            if (!_isDisposed)
            {
                _isDisposed = true;
                // The exit command goes only to a helper this object started, and bCreate=false
                // keeps it from starting a new one just to stop it.
                if(_process != null)
                {
                    // 通知Proxy进程退出
                    Invoke(0, "#", false);
                    _process = null;
                }
            }
        }

        // This code added to correctly implement the disposable pattern.
        ~GetWordObject()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        #endregion
    }
}
