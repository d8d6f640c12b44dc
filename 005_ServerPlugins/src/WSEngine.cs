using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;


namespace ServerPlugins
{
    class WSEngine : WebSocketBehavior
    {
        const string CLASS_NAME = "Engine";

        const string dllPathBotScript = "BotScript.dll";

        [DllImport(dllPathBotScript)]
        static extern void OnConnect(uint nConnectionId, SendMessage_Func pSendMsgFunc);

        [DllImport(dllPathBotScript, CharSet = CharSet.Ansi)]
        static extern IntPtr OnMessage(uint nConnectionId
            , [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UiDetection.UTF8Marshaler")]
            string message, uint length);

        [DllImport(dllPathBotScript, CharSet = CharSet.Ansi)]
        static extern void OnMessageFinished(IntPtr pString);

        [DllImport(dllPathBotScript)]
        static extern void OnDisconnect(uint nConnectionId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SendMessage_Func(uint nConnectionId, IntPtr message, int length);
        public static int SendMessageProxy(uint nConnectionId, IntPtr message, int length)
        {
            try
            {
                if (message != IntPtr.Zero)
                {
                    List<byte> msgBytes = new List<byte>();
                    for (int i = 0; i < length; i++)
                    {
                        byte b = Marshal.ReadByte(message, i);
                        msgBytes.Add(b);
                    }

                    String msgStr = System.Text.Encoding.UTF8.GetString(msgBytes.ToArray(), 0, msgBytes.Count);
                    lock (_lock)
                    {
                        if (_conns.ContainsKey(nConnectionId))
                        {
                            WSEngine ws = _conns[nConnectionId];
                            ws.Send(msgStr);
                            return 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return 1;
        }

        private static Dictionary<uint, WSEngine> _conns = new Dictionary<uint, WSEngine>();
        private static readonly object _lock = new object();
        private static SendMessage_Func _callBack = new SendMessage_Func(SendMessageProxy);
        protected override void OnOpen()
        {
            Console.WriteLine("open @" + GetHashCode());

            lock (_lock)
            {
                _conns[(uint)GetHashCode()] = this;
            }
            try
            {
                OnConnect((uint)GetHashCode(), _callBack);
            }
            catch (Exception e)
            {
                Logger.Instance.E(CLASS_NAME, "Botscript.dll load failed," + e.Message, 66);
                System.Windows.Forms.MessageBox.Show("Botscript.dll 加载失败！");
                System.Environment.Exit(-1);
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(e.Data);

                String mesg = System.Text.Encoding.UTF8.GetString(data);

                Console.WriteLine("call " + mesg);

                IntPtr intPtr = OnMessage((uint)GetHashCode(), e.Data, (uint)data.Length);
                Console.WriteLine("onmessage return @" + GetHashCode());

                Send(UTF8Marshaler.GetInstance("").MarshalNativeToManaged(intPtr) as string);

                OnMessageFinished(intPtr);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.Instance.E(CLASS_NAME, ex.Message, 86);
            }

        }

        protected override void OnClose(CloseEventArgs e)
        {
            try
            {
                lock (_lock)
                {
                    _conns.Remove((uint)GetHashCode());
                }

                OnDisconnect((uint)GetHashCode());

                Console.WriteLine("close @" + GetHashCode());
            }
            catch(Exception)
            {

            }
        }

        protected override void OnError(ErrorEventArgs e)
        {
            Console.WriteLine("error");
        }
    }
}
