/*
 * Carries JSON commands over a local named pipe to a browser process, waits for each reply, and
 * answers the browser's own requests about its windows. ClientPipe wraps a NamedPipeClientStream
 * and hands itself to a reader-start callback once connected. The InternalBrowserMessageClient
 * singleton connects lazily and tags each command with an id from a static counter. It parks a
 * CommandObject under that id and blocks on its event until ParseResponse, fed through
 * DataReceived and OnRecvData, finds a matching returnId and fills in the result. Messages whose
 * returnId is zero or less are browser requests that read and update the static window-id map in
 * MessageHandler, and Logger.E appends error lines to a daily file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using System.Windows;

using System.Windows.Automation;
using System.Windows.Input;

using System.Windows.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PelveNex
{
    public class ClientPipe : BasicPipe
    {
        protected NamedPipeClientStream clientPipeStream;
        /// <summary>
        /// The reader-start callback is stored rather than run here, because reading can only begin
        /// once Connect has opened the stream.
        /// </summary>
        public ClientPipe(string serverName, string pipeName, Action<BasicPipe> asyncReaderStart) 
        {
            this.asyncReaderStart = asyncReaderStart;
            clientPipeStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            pipeStream = clientPipeStream;
        }
        public bool IsConnectedOk() 
        {
            return clientPipeStream != null && clientPipeStream.IsConnected;
        }
        /// <summary>
        /// The timeout is in milliseconds; if the connection does not open in time, Connect throws
        /// and asyncReaderStart is never called.
        /// </summary>
        public void Connect(int timeout)
        {
            clientPipeStream.Connect(timeout);
            asyncReaderStart(this);
        }
        /// <summary>
        /// Without a timeout this blocks until a server pipe with that name accepts the connection.
        /// </summary>
        public void Connect()
        {
            clientPipeStream.Connect();
            asyncReaderStart(this);
        }
    }
 
    class Logger
    {
        private Logger()
        {
        }
 
        /// <summary>
        /// The file name joins the log folder, this class's namespace and today's date as yyyyMMdd,
        /// so each day gets its own file relative to the working directory. The static lock keeps
        /// writers in this process from interleaving. Creating a new file throws if the log folder
        /// is missing, and that exception is discarded.
        /// </summary>
        private void writeLog(string s)
        {
            var logpath = @".\log\";
            var nsName = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Namespace;
            var fileName = String.Join("", logpath, nsName, DateTime.Now.ToString("yyyyMMdd"), ".log");
            lock (_lock)
            {
                if (!File.Exists(fileName))
                {
                    try
                    {
                        using (Stream fileStream = new FileStream(fileName, FileMode.Create))
                        {
                            using (StreamWriter sw = new StreamWriter(fileStream, Encoding.UTF8))
                            {
                                sw.WriteLine(s);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(fileName, true, Encoding.UTF8))
                    {
                        sw.WriteLine(s);
                    }
                }
            }
        }
        public void D(string m, string s, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0, [System.Runtime.CompilerServices.CallerFilePath] string fileName = "")
        {
            
        }
        /// <summary>
        /// StackFrame(1) names the method that called E, and the caller attributes add its source
        /// path and line. For example, E("x", "boom") called from Send logs
        /// "x[ERROR],Func:Send,&lt;path&gt;(&lt;line&gt;):boom".
        /// </summary>
        public void E(string m, string s, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0, [System.Runtime.CompilerServices.CallerFilePath] string fileName = "")
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(m);
            builder.Append("[ERROR],Func:" + new System.Diagnostics.StackFrame(1).GetMethod().Name + ",");
             
            builder.Append(fileName);
            builder.Append("(");
            builder.Append(lineNumber);
            builder.Append(")");
            builder.Append(":");
            builder.Append(s);
            writeLog(builder.ToString());
        }
        public void L([System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0, [System.Runtime.CompilerServices.CallerFilePath] string fileName = "")
        {
            
        }

        public void I(string s, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0, [System.Runtime.CompilerServices.CallerFilePath] string fileName = "")
        {
          
        }
        private static readonly object _lock = new object();

        public static readonly Logger Instance = new Logger();
    }
 
    /// <summary>
    /// Each constructor fills only its own members: a string message leaves Data null and Len 0,
    /// and a byte message leaves String null.
    /// </summary>
    public class PipeEventArgs
    {
        public byte[] Data { get; protected set; }
        public int Len { get; protected set; }
        public string String { get; protected set; }

        public PipeEventArgs(string str)
        {
            this.String = str;
        }
        public PipeEventArgs(byte[] data, int len)
        {
            this.Data = data;
            this.Len = len;
        }
    }

    /// <summary>
    /// One instance is shared by the thread that waits in ExecuteCommand and the pipe-reading
    /// thread that stores Result and then sets Waiter.
    /// </summary>
    public class CommandObject
    {
        public System.Threading.ManualResetEvent Waiter { get; set; }
        public JObject Result { get; set; }
        public string CommandName { get; set; }
        public bool ExceptionOnError { get; set; }
    }



    public class MessageHandler
    {
        /// <summary>
        /// Maps a browser window id to the native main-window handle of a pelveNex process. It is a
        /// plain Dictionary filled from ParseResponse on the pipe-reading thread.
        /// </summary>
        public static readonly Dictionary<int, int> CurrentWindowHandles = new Dictionary<int, int>();
        /// <summary>
        /// Only processes with a positive main-window handle count, so processes without a visible
        /// main window are skipped.
        /// </summary>
        public static IList<int> GetChromeMainWindowHandles()
        {
            return Process.GetProcessesByName("pelveNex").Where(p => p.MainWindowHandle.ToInt32() > 0).Select(x => x.MainWindowHandle.ToInt32()).ToList();
        }

        public static  int GetChromeMainHandle()
        {
            Process[] processes = Process.GetProcessesByName("pelveNex");
            foreach (Process process in processes)
            {
                if (process.MainWindowHandle.ToInt32() > 0)
                {
                    return process.MainWindowHandle.ToInt32();
                }
            }
            return 0;
        }
        /// <summary>
        /// Id 0 means any known window and returns the first entry in the dictionary's enumeration
        /// order. For example, with {5:1234}, ids 0 and 5 both give 1234 and id 7 gives -1. With an
        /// empty map, id 0 also gives -1.
        /// </summary>
        public static int GetWindowHandleByWindowId(int windowId) {
            if (windowId == 0 && CurrentWindowHandles.Any())
            {
                return CurrentWindowHandles.First().Value;
            }
            else if (CurrentWindowHandles.ContainsKey(windowId))
            {
                return CurrentWindowHandles[windowId];
            }
            else
            {
                return -1;
            }
        }
        public static int GetWindowIdByHandle(int handle)
        {

            if (CurrentWindowHandles.ContainsValue(handle))
            {
                // Single throws if two window ids share the same handle.
                return CurrentWindowHandles.Single(x => x.Value == handle).Key;
            }
            else
            {
                return -1;
            }
        }
    }


    // message handler client 
    class InternalBrowserMessageClient 
    {
        

        private readonly object lockclient = new object();
         
        private InternalBrowserMessageClient()
        {
            _commandObjects = new ConcurrentDictionary<string, CommandObject>();
        }
        /// <summary>
        /// The finalizer releases the pipe when the singleton is collected, in case Close was never
        /// called.
        /// </summary>
        ~InternalBrowserMessageClient()
        {
            if (clientPipe != null)
            {
                clientPipe.Close();
                clientPipe = null;
            }
        }
        public static InternalBrowserMessageClient ClientPipeInst()
        {
           return  _pipeClient;
        }
        public bool Alive()
        {
            lock (lockclient) {
                if (clientPipe != null) {
                    return clientPipe.IsConnectedOk();
                }
                else {
                    return false;
                }
            }
            
        }
        /// <summary>
        /// The static lock makes ids unique across threads, and the first id handed out is 1.
        /// </summary>
        public static int GetMessageId()
        {
            lock (_lock) {
                imessageid ++;
                return imessageid;
            }
        }
        public bool Send(string msg)
        {
            bool result = false;
            // Alive is checked before taking the lock, so the null check inside is still needed in
            // case Close runs in between.
            if (!Alive())
            {
                return false;
            }

            lock (lockclient) {                
                if (clientPipe != null) {
                    try
                    {
                        clientPipe.WriteString(msg);
                        Logger.Instance.I("send msg to browser: " + msg);
                        result = true;

                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.E("clientpipe writestring error ", ex.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A missing returnId reads as 0, so such a message takes the request branch below. Returns
        /// false for unparsable JSON or for a reply that matches no pending command.
        /// </summary>
        public bool ParseResponse(string msg)
        {
            bool result = false;
            int returnId = 0;
            var parsedMessage = new JObject();

            Logger.Instance.D("recv msg from browser :",msg);

            try
            {
                parsedMessage = JObject.Parse(msg); 
                returnId = parsedMessage.Value<int>("returnId");

            }
            catch (Exception e)
            {
                Logger.Instance.E("", "invalid json msg received");
                return false;
            }
            if (returnId <=0 ) { 
                var commandName = parsedMessage.Value<string>("commandName");
                switch (commandName) {
                    // If the browser's window id is not yet mapped, the handles of pelveNex main
                    // windows not already in the map are collected. For example, with map {3:100}
                    // and processes showing [100, 200], only 200 is new, so 7 maps to 200 and the
                    // reply carries windowId 200. With zero or several new handles nothing is
                    // recorded.
                    case "RegisterNewlyCreatedWindowId": {
                        var windowId = parsedMessage.Value<int>("windowId");
                        if (windowId >=0) { 
                            // find window handle by msg pid 
                            Console.Error.WriteLine(parsedMessage.ToString(Formatting.None));
                            if (!MessageHandler.CurrentWindowHandles.ContainsKey(windowId))
                            {
                                var windows = MessageHandler.GetChromeMainWindowHandles();
                                Console.Error.WriteLine(JsonConvert.SerializeObject(windows));
                                var knownWindows = MessageHandler.CurrentWindowHandles.Values.ToArray();
                                var newWindows = windows.Except(knownWindows).ToList();
                                if (newWindows.Count() == 1) // only handle when one window found 
                                {
                                    MessageHandler.CurrentWindowHandles.Add(windowId, newWindows[0]);
                                    Send(JsonConvert.SerializeObject(new   { 
                                    windowId = newWindows[0],
                                    requestId = parsedMessage.Value<int>("requestId")
                                    }));
                                }
                            }
                            else {
                                // response window handle  which have already existed
                                Send(JsonConvert.SerializeObject(new   { 
                                    windowId = MessageHandler.CurrentWindowHandles[windowId],
                                    requestId = parsedMessage.Value<int>("requestId")
                                }));
                            }

                            // Whenever windowId is zero or more, this acknowledgement with only
                            // the requestId is sent as well, after any handle reply.
                            Send(JsonConvert.SerializeObject(new   { 
                                    requestId = parsedMessage.Value<int>("requestId")
                                }));

                        }
                        else {
                            Logger.Instance.E("commandObjects", "newWindowId<0 ??? " + windowId);
                        }
                        break;
                    }
                    case "UnregisterWindowId":
                        // clear windowId 
                        var delWindowId = parsedMessage.Value<int>("windowId");
                         

                        if (MessageHandler.CurrentWindowHandles.ContainsKey(delWindowId)) {
                            MessageHandler.CurrentWindowHandles.Remove(delWindowId);
                        }

                        Send(JsonConvert.SerializeObject(new   { 
                            requestId = parsedMessage.Value<int>("requestId")
                        }));
                        break;

                    // This reply echoes the request id under returnId, where the other replies use
                    // requestId.
                    case "GetMatchSelectorInfo":
                        var matchInfo = JObject.Parse("{ \"matchSelectorInfo\":[] }");
                        matchInfo["returnId"] = parsedMessage.Value<int>("requestId");
                        Send(JsonConvert.SerializeObject(matchInfo));
                        break;
                    case "DispatchMouseEvent":
                        break;
                    case "DispatchKeyboardEvent":
                        break;
                    default:
                        Logger.Instance.E("", "please fix me  messagerHandler.HandleCommand " + msg);
                        break;
                }

                return true;
            }



            // Replies are handed on with their id stored under uuid, as an int here rather than
            // the string set by ExecuteCommand.
            parsedMessage.Remove("returnId");
            parsedMessage["uuid"] = returnId;

            CommandObject commandObject;
            if (_commandObjects.TryGetValue(returnId.ToString(), out commandObject))
            {
                parsedMessage["commandName"] = commandObject.CommandName;
                // A retCode of 0 counts as failure, while a missing retCode reads as null and does
                // not. The throw comes before Waiter is set, so it reaches OnRecvData, which
                // closes the pipe, and the waiting ExecuteCommand runs into its timeout.
                if (commandObject.ExceptionOnError && parsedMessage.Value<int?>("retCode") == 0)
                {
                    throw new Exception(string.Format("{0} failed.", parsedMessage.Value<string>("commandName")));
                }
                commandObject.Result = parsedMessage;
                commandObject.Waiter.Set();
                result = true;
            }
            else
            {
                Logger.Instance.E("commandObjects", "no request found!!!");
            }

            return result;
        }

        public void Close()
        {
            lock (lockclient) {
                if (clientPipe!=null) {
                    clientPipe.Close();
                    clientPipe = null;
                }
            }

        }
        /// <summary>
        /// The whole byte array is decoded as UTF-8. Any exception from parsing or handling drops
        /// the connection, so the next command reconnects.
        /// </summary>
        public void OnRecvData(byte[] data,int datalen) { 
            try{
                ParseResponse(Encoding.UTF8.GetString(data));
            }catch(Exception e){
                Close();
                Logger.Instance.E("OnRecvData","ParseResponse error "+e.Message);
            }
        }
 
        /// <summary>
        /// Returns true once connected. On a timeout or any other connect error, the half-built
        /// pipe is discarded and false is returned.
        /// </summary>
        public bool Connect(int iTimeout)
        {
            if (Alive()) {
                return true;
            }

            lock (lockclient) {
                // Another thread may have connected while this one waited for the lock.
                if (Alive()) {
                    return true;
                }
                // A pipe that exists but is no longer connected is closed, so it does not linger
                // once the new one replaces it.
                if (clientPipe!=null) {
                    clientPipe.Close();
                    clientPipe = null;
                }
                var bResult = false;
                try {
                    // "." targets the local machine. The handlers are attached before Connect
                    // because Connect starts the byte reader right away, and data arriving before
                    // then would have no subscriber.
                    clientPipe  = new ClientPipe(".", SERVER_PIPE_NAME, p=>  p.StartByteReaderAsync());
                    clientPipe.DataReceived += (sndr, args) => OnRecvData(args.Data, args.Len);
                    clientPipe.PipeClosed+= ClientPipe_PipeClosed ;
                    clientPipe.Connect(iTimeout);
                    bResult = true;
                }catch(Exception e){
                    Close();
                    Logger.Instance.E("connect to pipe error ","connect error :"+e.Message);
                }
                return bResult;
            }
            
            
        }

        /// <summary>
        /// Clearing clientPipe makes Alive report false, which leads ExecuteCommand to reconnect.
        /// </summary>
        private void ClientPipe_PipeClosed(object sender,EventArgs e )
        {
            Close();
            Logger.Instance.I(" CurrentPipe closed ");
        }
 
        /// <summary>
        /// Sends jCommand and blocks for up to defaultTimeout milliseconds for the reply.
        /// successHandler gets the reply unless it has retCode 0, in which case failHandler, if
        /// given, gets it. Every outcome other than success ends in a thrown Exception, including
        /// after failHandler runs.
        /// </summary>
        public void ExecuteCommand( JObject jCommand,
            Action<JObject> successHandler,
            Action<JObject> failHandler = null,
            bool exceptionOnError = false)
        {
            var bResult = false;
             
            const string funcname = nameof(ExecuteCommand);

            // The message grows as steps fail, for example "ExecuteCommandopenTab wait browser
            // response timeout!" for commandName openTab. When connecting fails it stays
            // "ExecuteCommand".
            string errMsg = "ExecuteCommand";

            if (!Alive() && !Connect(defaultTimeout))
            {
                Logger.Instance.D("", "try connect to pipe error");
            }
            else
            {
                var commandWaiter = new ManualResetEvent(false);

                // The same id goes out as a string under uuid and as a number under requestId, and
                // the browser's returnId must match it for ParseResponse to find this entry.
                var uuid = GetMessageId();
                var uuidStr = uuid.ToString();
                jCommand["uuid"] = uuidStr;


                var commandName = jCommand.Value<string>("commandName");

                errMsg += string.Format("{0}",commandName);
                jCommand["requestId"] = uuid;

                var commandObject = new CommandObject
                {
                    Waiter = commandWaiter,
                    CommandName = commandName,
                    ExceptionOnError = exceptionOnError
                };
                // The entry is registered before sending, so a reply that arrives at once still
                // finds it.
                if (!_commandObjects.ContainsKey(uuidStr))
                    _commandObjects[uuidStr] = commandObject;



                if (!Send(jCommand.ToString()))
                {
                    Logger.Instance.E(funcname, "send msg to server error ");
                }
                else if (commandWaiter.WaitOne(defaultTimeout)) {
                    // TryRemove can fail only if another thread removed the entry. In that case
                    // bResult stays false and the call throws.
                    if (_commandObjects.TryRemove(uuidStr, out CommandObject removedCommandObject))
                    {
                        var tempResult = removedCommandObject.Result;
                        if (tempResult.ContainsKey("retCode") && tempResult.Value<int>("retCode") == 0)
                        {
                            errMsg += " retCode failed";
                            if (failHandler != null)
                            { 
                                failHandler(tempResult);
                            }
                        }
                        else { 
                            successHandler(tempResult);
                            bResult = true;
                        }
     
                    }
                }
                else
                {
                    errMsg += " wait browser response timeout!";
                }
                // An entry that no reply took (send failure, timeout) is dropped with its waiter.
                _commandObjects.TryRemove(uuidStr, out _);
                // The event is closed only after the entry is removed, so a late reply will not
                // find this waiter.
                commandWaiter.Close();
            }
            if (!bResult)
            {
                Logger.Instance.E("ExecuteCommand Error Occur",errMsg);
                throw new Exception(errMsg);
            }
             
        }
        #region Fields
        /// <summary>
        /// The single shared instance, returned by ClientPipeInst; the constructor is private.
        /// </summary>
        static InternalBrowserMessageClient _pipeClient = new InternalBrowserMessageClient();
        ClientPipe clientPipe;
        /// <summary>
        /// Public and static, so all instances and any outside code share one sequence. It should
        /// only be changed through GetMessageId under _lock.
        /// </summary>
        public static int imessageid = 0;
        public static readonly object _lock= new object();
        /// <summary>
        /// Milliseconds, used both as the connect timeout and as the wait for each reply.
        /// </summary>
        public const int defaultTimeout = 1000;
        static string SERVER_PIPE_NAME = "eltaren_chrome_pipe";
        /// <summary>
        /// Pending commands keyed by their id string. Entries are added by ExecuteCommand, read by
        /// ParseResponse on the reader thread and removed again by ExecuteCommand.
        /// </summary>
        private ConcurrentDictionary<string, CommandObject> _commandObjects;
        #endregion
    }
    
}
