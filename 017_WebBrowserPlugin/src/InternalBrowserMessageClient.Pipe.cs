/*
 * Drives a browser over a local named pipe by sending JSON commands and matching each JSON reply
 * to the request that caused it. Each command method takes a fresh number from GetMessageId as the
 * request's uuid. It builds a handler that reads the reply into a local result and signals an
 * AutoResetEvent, then hands both to SendAndWaitEventHandler, which registers the handler in
 * msghandlers, writes the request through AsyncSend and blocks until the signal or a timeout.
 * Replies arrive on the ClientPipe's DataReceived event and pass through OnRecvData to
 * AsyncParseResponse, which routes them by returnId to the matching handler and removes it so it
 * runs at most once. A connect through Connect or AsyncConnect must succeed first, because every
 * send is refused while Alive is false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using PelveNex;
using System.Net.WebSockets;

using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace WebBrowserPlugin
{
    internal partial class InternalBrowserMessageClient
    {
        /// <summary>
        /// Name of the server pipe that AsyncConnect opens on the local machine ("." as the server
        /// name).
        /// </summary>
        private static string SERVER = "eltaren_chrome_pipe";
        /// <summary>
        /// Counter behind every request id. It is static, so ids are unique across all instances of
        /// this class rather than per connection; GetMessageId changes it only while holding _lock.
        /// </summary>
        public static int imessageid = 0;
        public static readonly object _lock = new object();

        /// <summary>
        /// Increments and reads the counter inside one lock, so two threads never get the same id;
        /// the first call returns 1. The id goes out as a decimal string in uuid and comes back as
        /// an integer returnId, which AsyncParseResponse turns back into the same string key.
        /// </summary>
        public static int GetMessageId()
        {
            lock (_lock)
            {
                imessageid++;
                return imessageid;
            }
        }

        /// <summary>
        /// Raw pipe stream used by the length-prefixed Send and Read, and closed by the finalizer.
        /// </summary>
        private NamedPipeClientStream ppclient;
        /// <summary>
        /// Guards clientPipe and ppclient: connecting, closing, writing, raw reads and the Alive
        /// check all run under it.
        /// </summary>
        private readonly object lockclient = new Object();
        

        /// <summary>
        /// Current pipe connection. It is null before the first connect, after Close and after a
        /// failed connect, and that null is what makes Alive return false.
        /// </summary>
        private PelveNex.ClientPipe clientPipe;
        /// <summary>
        /// Callback that receives the raw reply text for one request.
        /// </summary>
        public delegate void MessageProcess(string message);
        /// <summary>
        /// Pending requests keyed by their id string. Caller threads add entries, and both the
        /// reply path and the waiting caller remove them, so the dictionary has to be concurrent.
        /// </summary>
        private ConcurrentDictionary<string, MessageProcess> msghandlers = new ConcurrentDictionary<string, MessageProcess>();
        public InternalBrowserMessageClient()
        {
        }

        /// <summary>
        /// Closes only ppclient; clientPipe is not touched here.
        /// </summary>
        ~InternalBrowserMessageClient()
        {
            if (ppclient != null)
            {
                UdpLog.log("close 3");
                ppclient.Close();
                ppclient = null;
            }
        }

        public bool IsBrowserRunning()
        {
            // GetProcessesByName matches the process name without its extension. The result is
            // true when any process of that name runs on the machine, whether or not the pipe is
            // connected.
            Process[] processes = Process.GetProcessesByName("pelveNex");
            if (processes.Length != 0)
                return true;
            return false;
        }

        /// <summary>
        /// Reads the current clientPipe under the lock, so it never sees a pipe that AsyncConnect
        /// or Close is in the middle of replacing. No pipe means false.
        /// </summary>
        public bool Alive()
        {
            lock (lockclient)
            {
                if (clientPipe != null)
                    return clientPipe.IsConnectedOk();

                return false;
            }
        }

        /// <summary>
        /// Writes one frame to ppclient: a 4-byte length from BitConverter in host byte order, then
        /// the UTF-8 bytes. The length counts bytes, not characters, so a 3-character message with
        /// one two-byte character sends a head of 4 and then 4 bytes. Alive is checked against
        /// clientPipe while the frame goes to ppclient; a null ppclient or any write exception
        /// leaves succ false.
        /// </summary>
        public bool Send(string msg)
        {
            bool succ = false;
            if (!Alive())
                return false;

            lock (lockclient)
            {
                if (ppclient != null)
                {
                    try
                    {
                        UdpLog.log(msg);
                        byte[] data = Encoding.UTF8.GetBytes(msg);
                        byte[] head = BitConverter.GetBytes(data.Length);
                        ppclient.Write(head, 0, head.Length);
                        ppclient.Write(data, 0, data.Length);
                        succ = true;
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            return succ;
        }
        /// <summary>
        /// Keeps reading until exactly len bytes sit at the start of buffer. It returns false when
        /// an exception or the end of the stream (a read of 0) stops the loop early.
        /// </summary>
        public bool Read(int len, byte[] buffer)
        {
            // Holds the lock for the whole loop, so Send and any connect or close wait until this
            // read finishes or fails.
            lock (lockclient)
            {
                int received = 0;
                Int32 nleft = len;
                // A len of 0 skips the loop and returns true without touching the pipe.
                while (nleft > 0)
                {
                    try
                    {
                        UdpLog.log("read 0 = " + nleft.ToString());
                        // A pipe read can return fewer bytes than asked, so each read fills the
                        // buffer from offset received and the loop repeats. Example: len 10 with
                        // reads of 6 then 4 gives received 6 and nleft 4, then received 10 and
                        // nleft 0, so the result is true. A read of 0 after the first 6 leaves
                        // received at 6 and returns false.
                        int rd = ppclient.Read(buffer, received, nleft);
                        if (rd == 0)
                            break;
                        received += rd;
                        nleft -= rd;
                        UdpLog.log("read recv = " + received.ToString() + "rd= " + rd.ToString() + "left=" + nleft.ToString());
                        if (nleft == 0)
                            break;
                    }
                    catch (Exception ex)
                    {
                        // A null ppclient also ends up here through the exception it causes, so
                        // the method returns false.
                        break;
                    }
                }
                return received == len;
            }
        }

        /// <summary>
        /// Dispatches a reply that carries its request id in a string uuid field, unlike
        /// AsyncParseResponse, which reads returnId. If the text is not JSON, uid stays empty, and
        /// no handler matches unless one was registered under an empty key.
        /// </summary>
        public bool ParseResponse(string msg)
        {
            bool bprocess = false;
           

            string uid = "";
            try
            {
                JObject data = JObject.Parse(msg);
                // A missing uuid yields null here. ContainsKey then throws on the null key, and
                // the second catch turns that into a false return.
                uid = (string)data["uuid"];
                
            }
            catch (Exception ex)
            {
            }
            try
            {
                MessageProcess handler;
                // The handler is taken out before it runs, so a duplicate reply with the same uuid
                // finds nothing. If the handler throws, it has already been removed and the method
                // still returns false.
                if (msghandlers.ContainsKey(uid) && msghandlers.TryRemove(uid, out handler))
                {
                    handler(msg);
                    bprocess = true;
                }
            }
            catch (Exception ex)
            { }
            return bprocess;
        }


        /// <summary>
        /// Closes and forgets the current pipe under the lock. Afterwards Alive is false, and
        /// nothing here signals requests still waiting, so they run to their timeouts.
        /// </summary>
        public void Close()
        {
            lock (lockclient)
            {
                if (clientPipe != null)
                {
                    clientPipe.Close();
                    clientPipe = null;
                }
            }
        }
        


        /// <summary>
        /// Same call as AsyncConnect with the same timeout.
        /// </summary>
        public bool Connect(int iTimeout)
        {  
            return AsyncConnect(iTimeout);
        }

        /// <summary>
        /// The handler has to be registered before the send, or a fast reply could arrive with
        /// nothing registered to receive it. A negative timeout waits at most 120000 ms (2
        /// minutes); 0 does not block. On timeout or send failure the handler is removed.
        /// </summary>
        public void SendAndWaitEventHandler(JObject msg, MessageProcess hdl, EventWaitHandle wait ,int iTimeout)
        {
            // The key is read back from the request, so it always equals the uuid the reply will
            // echo. A request without uuid throws here, before anything is registered.
            string key = msg["uuid"].Value<string>();
            // The indexer replaces any handler already stored under the same key instead of
            // failing.
            msghandlers[key] = hdl;
            if (AsyncSend(msg.ToString()))
            {
                try
                {
                    // The result of WaitOne is ignored. Callers tell a timeout from a reply only
                    // by their result still holding its default value.
                    if (iTimeout < 0)
                    {
                        wait.WaitOne(120000);
                    }
                    else
                    {
                        wait.WaitOne(iTimeout);
                    }
                    
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    // Removing after a successful wait does no harm: if the reply path already
                    // took the handler, TryRemove just returns false. Removing before Close keeps
                    // later replies away from a dead event. A handler already running can still
                    // call Set on the closed event, which is why every handler wraps Set in its
                    // own try.
                    msghandlers.TryRemove(key, out _);
                    wait.Close();
                }
            }
            else
            {
                msghandlers.TryRemove(key, out _);
                wait.Close();
            }
        }
        /// <summary>
        /// Asks whether the plugin on the browser side is ready. The result is true only when a
        /// reply arrives in time with retCode 1 and ready true; no connection, a timeout, a
        /// non-JSON reply or any other code all give false.
        /// </summary>
        public bool PluginReady(int iTimeout)
        {
            if (!Alive())
                return false;

            bool ready = false;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            // The handler runs on whichever thread raises DataReceived and writes the captured
            // local; the caller reads it only after the wait ends. The finally block sets the
            // event even when parsing throws, so a malformed reply ends the wait at once instead
            // of running to the timeout.
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        // A missing retCode makes Value<int> throw, and the catch absorbs it,
                        // leaving ready false.
                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            ready = obj["ready"].Value<bool>();
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "IsPluginReady";
            msg["uuid"] = uid;
            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);
            return ready;
        }
        /// <summary>
        /// Finds a tab by URL through the element lookup command, sending tabId -1 and only a url
        /// in attrMap; index picks which match. Returns -1 when not connected, on timeout, or when
        /// the reply lacks a usable customId.
        /// </summary>
        public int GetTabId(string url, int index = 1, int iTimeout = -1)
        {
            if (!Alive())
                return -1;

            // A null url is sent as an empty string, so attrMap always carries a url field.
            if (url == null)
                url = "";
            int tabId = -1;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            string customId = obj["customId"].Value<string>();
                            if (customId != null && customId.Length > 0)
                            {
                                try
                                {
                                    // customId must be plain digits here: "42" gives 42, while
                                    // "42|x" or any other non-number throws and falls back to -1.
                                    tabId = Convert.ToInt32(customId);
                                }
                                catch (Exception ex)
                                {
                                    tabId = -1;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlElemById";
            msg["tabId"] = -1;
            msg["index"] = index;


            JObject attrmap = new JObject();
            attrmap["url"] = url;
            msg["attrMap"] = attrmap;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return tabId;
        }

        /// <summary>
        /// Looks up an element in a known tab by tag name and attribute map and returns the element
        /// part of the reply's customId. A negative tabid or a missing connection returns null
        /// without sending anything.
        /// </summary>
        public string GetElementId(int tabid,string tagname, JToken attrmap,int index = 1, int iTimeout = -1)
        {
            if (!Alive())
                return null;

            if (tabid < 0)
                return null;

            string elementId = null;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            string customid = obj["customId"].Value<string>();
                            if (customid != null && customid.Length > 0)
                            {
                                // Only the text after the first '|' is kept. "7|a|b" gives "a|b",
                                // "7|" gives an empty string and therefore null, and a customId
                                // without '|' leaves elementId null.
                                int splitIndex = customid.IndexOf('|');
                                if (splitIndex >= 0)
                                {

                                    elementId = customid.Substring(splitIndex + 1);
                                    if (elementId.Length == 0)
                                        elementId = null;
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlElemById";
            msg["tagName"] = tagname;
            msg["tabId"] = tabid;
            // An index of 0 is sent as 1, so both select the first match; negative values pass
            // through unchanged.
            msg["index"] = index == 0 ? 1 : index;
            msg["attrMap"] = attrmap;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return elementId;
        }

        /// <summary>
        /// Asks for the html element through a css-selector entry and an empty tag name. It uses
        /// the default index 1 and the default timeout of -1, which SendAndWaitEventHandler caps at
        /// 120000 ms.
        /// </summary>
        public string GetRootDocument(int tabid)
        {
            JObject attrmap = new JObject();
            attrmap["css-selector"] = "HTML";

            
            return GetElementId(tabid,"", attrmap);
        }

        /// <summary>
        /// Sends the checktab navigation command. Only a retCode of exactly 1 counts, so a 0 from a
        /// refused or timed-out call and any other code both mean false.
        /// </summary>
        public bool TabExist(int tabid)
        {
           
            if (Navigation("checktab", tabid) == 1)
                return true;

            return false;
        }
        /// <summary>
        /// Sends windowId 0 in the request. Returns the reply's tabId when retCode is 1, otherwise
        /// -1.
        /// </summary>
        public int GetActiveTab(int iTimeout = -1)
        {
            if (!Alive())
                return -1;

            int tabid = -1;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            tabid = obj["tabId"].Value<int>();
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "GetActiveTabId";
            msg["windowId"] = 0;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return tabid;
        }

        /// <summary>
        /// Unlike the other queries, this takes the reply's windowId without checking retCode. A
        /// reply without windowId throws inside the handler and leaves -1.
        /// </summary>
        public int GetWindowId(int tabid, int iTimeout = -1)
        {
            if (!Alive())
                return -1;

            if (tabid < 0)
                return -1;
            int windowid = -1;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        windowid = obj["windowId"].Value<int>();
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "GetWindowIdForTabId";
            msg["tabId"] = tabid;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return windowid;
        }
        /// <summary>
        /// Success is read from a boolean success field rather than retCode, and tabId is taken
        /// only when it is true. A null url becomes an empty string. Returns -1 on any failure.
        /// </summary>
        public int CreateTab(string url,bool active = true,int index = 1, int iTimeout = -1 )
        {
            if (!Alive())
                return -1;

            if (url == null)
                url = "";
            int tabid = -1;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        bool bsuc = obj["success"].Value<bool>();
                        if (bsuc)
                            tabid = obj["tabId"].Value<int>();
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "CreateTab";
            msg["url"] = url;
            msg["active"] = active;
            msg["index"] = index;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return tabid;
        }

        /// <summary>
        /// Closes one tab and always waits with timeout -1, so it can block for up to 120000 ms.
        /// The reply only decides whether a line goes to the console. The single id is sent in a
        /// field named tabIds.
        /// </summary>
        public void CloseTab(int tabid)
        {
            if (!Alive())
                return;

            
            if (tabid < 0)
                return;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        bool bsuc = obj["success"].Value<bool>();
                        if (bsuc)
                        {
                            Console.WriteLine("closetab "+tabid);
                            
                        }
                            
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "CloseTab";
            msg["tabIds"] = tabid;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);
            return ;
        }

        



        /// <summary>
        /// Sends a named navigation command, such as the checktab used by TabExist, and returns the
        /// reply's retCode unchanged. A return of 0 covers a refusal before sending (no connection,
        /// null or empty command, negative tabid), a timeout and an unreadable reply alike, so
        /// callers cannot tell these apart from a real reply of 0.
        /// </summary>
        public int Navigation(string command, int tabid)
        {
            if (!Alive())
                return 0;

            if (command == null )
                return 0;
            if (command.Length == 0)
                return 0;

            if (tabid < 0)
                return 0;
            int retcode = 0;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        retcode = obj["retCode"].Value<int>();
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "NavigationCommand";
            msg["tabId"] = tabid;
            msg["command"] = command;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);
            return retcode;
        }

        /// <summary>
        /// Loads a URL in a tab and waits up to 120000 ms. The reply's retCode is read and then
        /// discarded, so callers get no result. The method has no Alive check of its own, but
        /// AsyncSend refuses when not connected, and the handler is then removed without waiting.
        /// </summary>
        public void Navigation(int tabid,string url)
        {
            if (tabid < 0)
                return;

            if (url == null)
                return;

            if (url.Length == 0)
                return;

            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        int retcode = obj["retCode"].Value<int>();
                        
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "Navigate";
            msg["tabId"] = tabid;
            if (!url.StartsWith("http:") && !url.StartsWith("https:") && !url.StartsWith("file:") && !url.StartsWith("about:blank"))
                url = "https://" + url;
            msg["url"] = url;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);
        }

        /// <summary>
        /// Reads one attribute of the element named by customId. An empty customId is still sent,
        /// since only null is rejected. Returns the reply's attrValue when retCode is 1, otherwise
        /// null, so null stands for failure and for a null value alike.
        /// </summary>
        public string GetElementAttr(int tabid, string customId,string attr)
        {
            if (!Alive())
                return null;

            if (tabid < 0)
                return null;

            if (customId == null)
                return null;
            if (attr == null)
                return null;
            if (attr.Length == 0)
                return null;
            String attrVal = null;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        int retcode = obj["retCode"].Value<int>();
                        if (retcode == 1)
                        {
                            string attrValue = obj["attrValue"].Value<string>();
                            attrVal = attrValue;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlAttribute";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["attrName"] = attr;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);
            return attrVal;
        }

        /// <summary>
        /// Sets an attribute and returns the reply's retCode. It returns 0 when refused before
        /// sending or when no reply arrives within 120000 ms. val is not checked, so a null val is
        /// sent as a JSON null.
        /// </summary>
        public int SetElementAttr(int tabid, string customId, string attr, string val)
        {

            if (!Alive())
                return 0;
            if (tabid < 0)
                return 0;

            if (customId == null)
                return 0;
            if (attr == null)
                return 0;
            if (attr.Length == 0)
                return 0;
            int retcode = 0;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        retcode = obj["retCode"].Value<int>();
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "SetHtmlAttribute";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["attrName"] = attr;
            msg["attrValue"] = val;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);
            return retcode;
        }

        /// <summary>
        /// Runs script in the tab against the element named by customId and passes input along in
        /// the input field. The result is kept only when retCode is 1 and isScriptErr is 0; a
        /// script error, a missing field or a timeout all return null.
        /// </summary>
        public object ExecuteScript(int tabid, string customId, string script,JToken input)
        {
            if (!Alive())
                return null;

            if (tabid < 0)
                return null;

            if (customId == null)
                return null;
            if (script == null)
                return null;
            if (script.Length == 0)
                return null;
            object _retVal = null;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        int retcode = obj["retCode"].Value<int>();
                        int isScriptErr = obj["isScriptErr"].Value<int>();
                        if (retcode == 1 && isScriptErr == 0)
                        {
                            _retVal = obj["result"].Value<object>();
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "InjectAndRunJs";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["jsCode"] = script;
            msg["input"] = input;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);
            return _retVal;
        }

        /// <summary>
        /// The three window setters share the UpdateWindow command and differ only in the fields
        /// they add. Each returns true only for a reply with retCode 1 that arrives within
        /// iTimeout.
        /// </summary>
        public bool SetWindowFocused(int winId, bool focused, int iTimeout = -1)
        {
            if (!Alive())
                return false;

            if (winId < 0)
                return false;
            bool bsuc = false; ;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            bsuc = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["focused"] = focused;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return bsuc;
        }

        /// <summary>
        /// state is sent as given, with no check for null or for particular values.
        /// </summary>
        public bool SetWindowState(int winId, string state, int iTimeout = -1)
        {
            if (!Alive())
                return false;

            if (winId < 0)
                return false;
            bool bsuc = false; 
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            bsuc = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["state"] = state;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return bsuc;
        }

        /// <summary>
        /// Width and height are sent unchecked, zero and negative values included.
        /// </summary>
        public bool SetWindowSize(int winId, int width, int height, int iTimeout = -1)
        {
            if (!Alive())
                return false;

            if (winId < 0)
                return false;
            bool bsuc = false; ;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            bsuc = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });


            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["width"] = width;
            msg["height"] = height;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, iTimeout);

            return bsuc;
        }

        /// <summary>
        /// A null url or title leaves that field out of the request, so passing both null sends a
        /// query with neither filter. Returns the reply's tabs array when retCode is 1, otherwise
        /// null.
        /// </summary>
        public JArray QueryTab(string url,string title)
        {
            if (!Alive())
                return null;

            JArray tabArray = null;
            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {
                        int retCode = obj["retCode"].Value<int>();
                        if (retCode == 1)
                        {
                            tabArray = obj["tabs"].Value<JArray>();
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "QueryTab";
            if (url != null)
                msg["url"] = url;
            if (title != null)
                msg["title"] = title;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);

            return tabArray;
        }
        /// <summary>
        /// Makes a tab active through UpdateTab with active true. tabid is not checked for
        /// negatives, and the reply is parsed only to end the wait, so no result reaches the
        /// caller.
        /// </summary>
        public void ActiveTab(int tabid)
        {
            if (!Alive())
                return;

            EventWaitHandle _wait = new AutoResetEvent(false);
            string uid = GetMessageId().ToString();
            MessageProcess eventhandler = new MessageProcess((string message) => {
                try
                {
                    JObject obj = JObject.Parse(message);
                    if (obj != null && obj.HasValues)
                    {

                        int retCode = obj["retCode"].Value<int>();
                        
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    try
                    {
                        _wait.Set();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });
            JObject msg = new JObject();
            msg["commandName"] = "UpdateTab";
            msg["tabId"] = tabid;
            msg["active"] = true;
            msg["uuid"] = uid;

            SendAndWaitEventHandler(msg, eventhandler, _wait, -1);
        }
        /// <summary>
        /// Writes the whole JSON text through ClientPipe.WriteString under the lock, so two writes
        /// from this class never overlap. Returns false when not connected or when the write
        /// throws, and SendAndWaitEventHandler treats that as a failed send.
        /// </summary>
        public bool AsyncSend(string msg)
        {
            bool succ = false;
            if (!Alive())
                return false;

            lock (lockclient)
            {
                if (clientPipe != null)
                {
                    try
                    {

                        clientPipe.WriteString(msg);
                        UdpLog.log("AsyncSend msg is " + msg);
                        succ = true;
                    }
                    catch (Exception ex)
                    {
                        UdpLog.log("AsyncSend error " + ex.Message);
                    }
                }
            }
            return succ;
        }

        /// <summary>
        /// Each DataReceived event is decoded as UTF-8 and parsed by AsyncParseResponse as one
        /// reply.
        /// </summary>
        public void OnRecvData(byte[] data,int datalen)
        {
            AsyncParseResponse(System.Text.Encoding.UTF8.GetString(data));
        }


        /// <summary>
        /// Returns at once when the current pipe is still connected. Otherwise it builds a new
        /// pipe, passing a callback that starts the byte reader, attaches the receive and close
        /// handlers, and connects with iTimeout. All of this runs under the lock, so no send can
        /// use a half-built pipe. Any exception closes and clears the new pipe and returns false.
        /// </summary>
        public bool AsyncConnect(int iTimeout)
        {
            if (Alive())
                return true;
            
            lock (lockclient)
            {
                // A pipe that exists but is no longer connected is closed and dropped first, so
                // only one pipe is ever held.
                if (clientPipe != null)
                {
                    clientPipe.Close();
                    clientPipe = null;
                }

                bool bsuc = false;
                try
                {

                    clientPipe = new ClientPipe(".", SERVER, p => {
                        p.StartByteReaderAsync();
                    });
                    // The handlers are attached before Connect, so events raised while connecting
                    // are not missed.
                    clientPipe.DataReceived += (sender, args) => {
                        UdpLog.log("recv data" + args.Len);
                        OnRecvData(args.Data, args.Len);
                    };
                    // When the current pipe closes, Close runs and clears clientPipe, which makes
                    // Alive false and the next AsyncConnect build a fresh pipe; an older pipe's
                    // close leaves the current one alone.
                    clientPipe.PipeClosed += ClientPipe_PipeClosed;

                    clientPipe.Connect(iTimeout);
                    bsuc = true;
             
                }
                catch (Exception ex)
                {
                    UdpLog.log("AsyncConnect pipe error is "+ex.Message + " \r\n");
                    // clientPipe can still be null here if the constructor itself threw.
                    if (clientPipe != null)
                    {       
                        clientPipe.Close();
                        clientPipe = null;
                    }
                }
                return bsuc;
            }
        }
        void ClientPipe_PipeClosed(object sender, EventArgs e)
        {
            UdpLog.log("CurrentPipe closed " + e.ToString());
            if (sender == clientPipe)
                Close();
        }

        /// <summary>
        /// Routes one reply to its waiting handler by the integer returnId. Example: returnId 17
        /// becomes key "17", the same string GetMessageId().ToString() stored for that request.
        /// Non-JSON text and a missing or non-integer returnId are logged and return false. A reply
        /// whose request already timed out finds no handler and also returns false.
        /// </summary>
        public bool AsyncParseResponse(string msg)
        {
            bool bprocess = false;

     
            int uid = 0;
            JObject obj = new JObject();
            UdpLog.log("AsyncParseResponse " + msg);
            try
            {
                 obj = JObject.Parse(msg);
                uid = obj["returnId"].Value<int>();

            }
            catch (Exception ex)
            {
                UdpLog.log("Invalid json msg received");
                return bprocess;
            }

            obj.Remove("returnId");
            obj["uuid"] = uid;

            MessageProcess handler;
            // The handler receives the original reply text and is removed before it runs, so a
            // repeated returnId is ignored. Unlike in ParseResponse, an exception from the handler
            // is not caught here and reaches whatever raised DataReceived.
            if (msghandlers.ContainsKey(uid.ToString()) && msghandlers.TryRemove(uid.ToString(), out handler))
            {
                handler(msg);
                bprocess = true;
            }
            return bprocess;
        }
    }
}
