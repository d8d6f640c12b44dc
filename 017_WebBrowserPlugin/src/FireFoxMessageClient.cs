using System;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using WebSocketSharp;
using System.Collections.Generic;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Holds one socket and a list of pending callbacks. Results travel from the socket's event
    /// thread back to the calling thread only through locals captured in closures and the wait
    /// handle that guards them.
    /// </summary>
    class FireFoxMessageClient
    {
        /// <summary>
        /// Guards wsclient so that creating, closing, checking and sending on the socket don't
        /// interleave between threads.
        /// </summary>
        private readonly object lockclient = new object();
        private WebSocket wsclient = null;
        /// <summary>
        /// Guards messageHandlers, which calling threads change when they register requests and
        /// socket event threads change when they answer them.
        /// </summary>
        private readonly object lockHandlers = new object();

        /// <summary>
        /// Pending requests, one entry per id added by AddMessageHandler. An entry leaves the list
        /// when its reply is dispatched, when the caller's wait ends, or when the socket closes or
        /// errors.
        /// </summary>
        private List<Callback> messageHandlers = new List<Callback>();

        /// <summary>
        /// Shared by every instance, so ids stay distinct across clients in the process. Ids are
        /// sent as decimal strings such as "1", "2", "3".
        /// </summary>
        public static int imessageid = 0;
        public static readonly object _lock = new object();
        /// <summary>
        /// Increments and reads under _lock so two threads never receive the same id; the first
        /// call returns 1.
        /// </summary>
        public static int GetMessageId()
        {
            lock (_lock)
            {
                imessageid++;
                return imessageid;
            }
        }

        public FireFoxMessageClient()
        {
        }

        /// <summary>
        /// Closes a socket still held when the object is collected, so the connection doesn't
        /// outlive the client.
        /// </summary>
        ~FireFoxMessageClient()
        {
            if (wsclient != null)
            {
                wsclient.Close();
                wsclient = null;
            }
        }

        /// <summary>
        /// Returns true when any local TCP listener or connection uses the shared port, checking
        /// listeners first; it does not check what owns the port. For example, a listener on that
        /// port makes the first loop return true without scanning connections.
        /// </summary>
        public static bool IsFireFoxRunning()
        {

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            //获取本地所有处于侦听状态的TCP IP终结点
            IPEndPoint[] ipsTCPEndPoints = properties.GetActiveTcpListeners();
            foreach (IPEndPoint ep in ipsTCPEndPoints)
            {
                if (ep.Port == NamedShareFirefoxPort.Instance.Port)
                    return true;
            }

            //获取本地所有处于非侦听状态的TCP IP终结点
            TcpConnectionInformation[] tcpConnections = properties.GetActiveTcpConnections();
            // Also matches a connection whose local end uses the port, which covers the case where
            // nothing is listening on it.
            foreach (TcpConnectionInformation item in tcpConnections)
            {
                if (item.LocalEndPoint.Port == NamedShareFirefoxPort.Instance.Port)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Must be called before the request is sent, because OnMessage drops a reply that has no
        /// matching entry. Duplicate keys are allowed, and removal takes the first match.
        /// </summary>
        public void AddMessageHandler(string req, EventHandler _handler)
        {
            lock (lockHandlers)
            {
                messageHandlers.Add(new Callback(req, _handler));
            }
        }

        /// <summary>
        /// Removes and returns the first callback whose key equals req, or null when none matches.
        /// OnMessage relies on the null result to ignore replies that were already answered, timed
        /// out or never registered.
        /// </summary>
        public EventHandler RemoveMessageHandler(string req)
        {
            EventHandler handler = null;
            lock (lockHandlers)
            {
                for (int i = 0; i < messageHandlers.Count; i++)
                {
                    if (messageHandlers[i].key == req)
                    {
                        handler = messageHandlers[i].handler;
                        messageHandlers.RemoveAt(i);
                        break;
                    }
                }
            }
            return handler;
        }

        /// <summary>
        /// Runs every pending callback with the close or error arguments, then empties the list.
        /// Those arguments are not MessageEventArgs, so callbacks built by PrepareEventHandler skip
        /// result parsing and only set their wait handle. Blocked requests therefore return their
        /// initial values at once instead of waiting out the timeout.
        /// </summary>
        public void ClearMessageHandler(object sender, EventArgs evt)
        {
            lock (lockHandlers)
            {
                for (int i = 0; i < messageHandlers.Count; i++)
                {
                    messageHandlers[i].handler(sender, evt);
                }
                messageHandlers.Clear();
            }
        }

        /// <summary>
        /// True only when a socket exists and the library reports it alive. The check runs under
        /// lockclient so it can't race with Connect replacing the socket.
        /// </summary>
        public bool Alive()
        {
            lock (lockclient)
            {
                if (wsclient != null)
                {
                    return wsclient.IsAlive;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false without sending when the socket isn't alive, and also when the library's
        /// Send throws. The message is logged through UdpLog before it goes out.
        /// </summary>
        public bool Send(string msg)
        {
            bool result = false;
            // Alive takes lockclient itself, so it is called before this method enters the lock.
            // The null check inside the lock covers the socket being cleared in between.
            if (!Alive())
            {
                return result;
            }
            lock (lockclient)
            {
                if (wsclient != null)
                {
                    try
                    {
                        UdpLog.log(msg);
                        wsclient.Send(msg);
                        result = true;
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reuses an alive socket. Otherwise it replaces any old socket, wires its events, and
        /// blocks until OnOpen fires or the timeout passes. A negative timeout waits up to 120000
        /// ms; zero returns true only if the open already happened during wsclient.Connect().
        /// lockclient is held for the whole wait, so Alive and Send on other threads block until it
        /// ends. Returns false on timeout or when connecting throws.
        /// </summary>
        public bool Connect(int iTimeout)
        {
            if (Alive())
            {
                return true;
            }
            bool suc = false;
            lock (lockclient)
            {
                if (wsclient != null)
                {
                    wsclient.Close();
                    wsclient = null;
                }
                // An AutoResetEvent keeps its signal until a wait consumes it, so an OnOpen that
                // fires before WaitOne still lets the wait succeed.
                EventWaitHandle connWait = new AutoResetEvent(false);
                wsclient = new WebSocket("ws://127.0.0.1:" + NamedShareFirefoxPort.Instance.Port);
                // The try around Set covers an open that arrives after the finally below has
                // closed the handle, because Set on a closed handle throws
                // ObjectDisposedException.
                wsclient.OnOpen += (sender, evt) =>
                {
                    try
                    {
                        connWait.Set();
                    }
                    catch (Exception e)
                    {
                    }
                };

                // Close and error both release every pending request, since no reply can arrive on
                // this socket after either one.
                wsclient.OnClose += (sender, evt) =>
                {
                    ClearMessageHandler(sender,evt);
                };

                wsclient.OnError += (sender, evt) =>
                {
                    ClearMessageHandler(sender, evt);
                };

                // Routes each reply by its "uuid" field. The callback is removed before it runs,
                // so a second reply with the same id finds nothing and is ignored. A reply with no
                // uuid or an unknown one is dropped.
                wsclient.OnMessage += (sender, evt) =>
                {
                    JObject jresult = JObject.Parse(evt.Data);
                    if (jresult != null)
                    {
                        if (jresult.HasValues)
                        {
                            string uuid = jresult.Value<string>("uuid");
                            EventHandler handler=RemoveMessageHandler(uuid);
                            if (handler != null)
                            {
                                handler(sender, evt);
                            }
                        }
                    }
                };

                try
                {
                    // This is the library's synchronous connect; an exception from it is caught
                    // below and leaves suc false.
                    wsclient.Connect();
                    if (iTimeout < 0)
                        suc = connWait.WaitOne(120000);
                    else
                        suc = connWait.WaitOne(iTimeout);
                }
                catch (Exception e)
                {
                }
                finally
                {
                    // Closed on every path; OnOpen's try/catch absorbs a late Set on the closed
                    // handle.
                    connWait.Close();
                }
            }
            return suc;
        }

        /// <summary>
        /// Receives the raw JSON text of a reply. Each request method passes a closure that parses
        /// this text and stores the result in a local that the method returns.
        /// </summary>
        public delegate void MessageProcess(string message);

        /// <summary>
        /// Builds the callback stored under req. For a real reply it hands the text to msgproc and
        /// then sets wait; for close or error arguments it only sets wait. Set is wrapped because
        /// SendAndWaitEventHandler may already have closed wait when a late reply arrives. This
        /// must run before SendAndWaitEventHandler for the same req.
        /// </summary>
        public void PrepareEventHandler(string req, MessageProcess msgproc,EventWaitHandle wait)
        {
            EventHandler messageevent = (sender, evt) =>
            {
                // Close and error events deliver other EventArgs types, and skipping msgproc for
                // them leaves the caller's result at its initial value.
                if (evt is MessageEventArgs)
                {
                    MessageEventArgs msgevt = evt as MessageEventArgs;
                    msgproc(msgevt.Data);
                }
                try
                {
                    wait.Set();
                }
                catch (Exception e)
                {
                }
            };
            AddMessageHandler(req, messageevent);
        }

        /// <summary>
        /// A negative timeout waits up to 120000 ms. The wait handle is closed on every path. When
        /// the send fails or the wait times out, the handler is removed so it is not left in the list.
        /// </summary>
        public void SendAndWaitEventHandler(string msg, string req, EventWaitHandle wait,int iTimeout)
        {
            // The outcome of the wait is not returned, so callers detect failure only by their
            // captured result still holding its initial value.
            if (Send(msg))
            {
                try
                {
                    if(iTimeout<0)
                        wait.WaitOne(120000);
                    else
                        wait.WaitOne(iTimeout);
                }
                catch (Exception e)
                {
                }
                finally
                {
                    // After a reply, OnMessage has already removed the entry, so this call finds
                    // nothing. After a timeout it removes the stale entry, so a late reply is
                    // dropped instead of reaching a closed handle.
                    RemoveMessageHandler(req);
                    wait.Close();
                }
            }
            else
            {
                RemoveMessageHandler(req);
                wait.Close();
            }
        }

        /// <summary>
        /// Asks whether the extension is ready. ready becomes true only for a reply with retCode 1
        /// and a true "ready" field; it stays false on timeout, close or any other reply.
        /// </summary>
        public bool PluginReady(int iTimeout)
        {
            if (!Alive())
            {
                return false;
            }
            bool ready = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            // The same id keys both the callback and the request, which ties the reply to this
            // call.
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            ready = jresult.Value<Boolean>("ready");
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "IsPluginReady";
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,iTimeout);

            // The event thread writes ready before it sets wait, and this line reads ready only
            // after the wait has ended.
            return ready;
            
        }
        /// <summary>
        /// Finds a tab by sending GetHtmlElemById with tabId -1 and the url as the only attribute,
        /// then parses the reply's customId as the tab number. For example, customId "42" gives 42.
        /// An empty, missing or non-numeric customId, a retCode other than 1, or no reply gives -1.
        /// A null url is sent as an empty string.
        /// </summary>
        public int GetTabId(string url, int index = 1,int iTimeout=-1)
        {
            if (!Alive())
            {
                return -1;
            }
            if (url == null)
                url = "";
            int tabId = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            string cid = jresult.Value<string>("customId");
                            if (cid != null)
                            {
                                if (cid.Length > 0)
                                {
                                    try
                                    {
                                        // Convert.ToInt32 throws on text that isn't a number in
                                        // Int32 range, such as "12|abc" or "99999999999", and the
                                        // catch then resets the result to -1.
                                        tabId = Convert.ToInt32(cid);
                                    }
                                    catch (Exception e)
                                    {
                                        tabId = -1;
                                    }
                                }
                            }
                        }
                    }
                }
            };

            PrepareEventHandler(uuid,msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlElemById";
            msg["tabId"] = -1;
            msg["index"] = index;
            JObject urlemt = new JObject();
            urlemt["url"] = url;
            msg["attrMap"] = urlemt;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,iTimeout);

            return tabId;

        }

        /// <summary>
        /// Looks up an element in a tab by tag name and attribute map, and returns the part of the
        /// reply's customId after the first '|'. For example, "7|el-3" gives "el-3", while "7|" or
        /// a customId with no '|' gives null. Returns null at once when the socket isn't alive or
        /// tabid is negative.
        /// </summary>
        public string GetElementId(int tabid, string tagname, JToken attrmap, int index = 1, int iTimeout = -1)
        {
            if (!Alive())
            {
                return null;
            }
            if (tabid < 0)
            {
                return null;
            }
            string elementId = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            string cid = jresult.Value<string>("customId");
                            if (cid != null)
                            {
                                if (cid.Length > 0)
                                {
                                    int t = cid.IndexOf('|');
                                    if (t >= 0)
                                    {
                                        elementId = cid.Substring(t+1);
                                        if (elementId.Length == 0)
                                            elementId = null;
                                    }
                                }
                            }
                        }
                    }
                }
            };

            PrepareEventHandler(uuid,msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlElemById";
            msg["tagName"] = tagname;
            msg["tabId"] = tabid;
            // An index of 0 is sent as 1; other values, including negatives, pass through
            // unchanged.
            msg["index"] = (index == 0) ? 1 : index;
            msg["attrMap"] = attrmap;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,iTimeout);

            return elementId;

        }

        /// <summary>
        /// Gets the id of the tab's HTML root element through a css-selector attribute and an empty
        /// tag name, using the default index 1 and the default 120000 ms wait.
        /// </summary>
        public string GetRootDocument(int tabid)
        {
            JObject attrmap = new JObject();
            attrmap["css-selector"] = "HTML";
            return GetElementId(tabid, "", attrmap);
        }

        /// <summary>
        /// Checks the tab through the "checktab" navigation command, and only retCode 1 counts as
        /// existing. A dead socket or a negative tabid makes Navigation return 0, so this returns
        /// false.
        /// </summary>
        public bool TabExist(int tabid)
        {
            int retcode=Navigation("checktab", tabid);
            if (retcode == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the reply's "tabId" when retCode is 1, else -1. windowId is sent as -1.
        /// </summary>
        public int GetActiveTab(int iTimeout = -1)
        {
            if (!Alive())
            {
                return -1;
            }
            int tabid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            tabid = jresult.Value<int>("tabId");
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "GetActiveTabId";
            msg["windowId"] = -1;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,iTimeout);

            return tabid;

        }

        /// <summary>
        /// Unlike the other lookups, this doesn't check retCode. Any non-empty reply sets the
        /// result from "windowId", and a missing or null field gives -1.
        /// </summary>
        public int GetWindowId(int tabid,int iTimeout = -1)
        {
            if (!Alive())
            {
                return -1;
            }
            if (tabid < 0)
            {
                return -1;
            }
            int windowid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        windowid = jresult.Value<int?>("windowId") ?? -1;
                    }
                }
            };

            PrepareEventHandler(uuid,  msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "GetWindowIdForTabId";
            msg["tabId"] = tabid;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait, iTimeout);

            return windowid;

        }

        /// <summary>
        /// Opens a tab at url and returns its id. Success is read from the reply's "success" flag
        /// rather than retCode, and the id is taken only when that flag is true. Returns -1 on a
        /// dead socket, failure or timeout. A null url is sent as an empty string.
        /// </summary>
        public int CreateTab(string url,bool active=true, int index = 1, int iTimeout = -1)
        {
            if (!Alive())
            {
                return -1;
            }
            if (url == null)
                url = "";
            int tabid = -1;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        Boolean result = jresult.Value<Boolean>("success");
                        if(result)
                            tabid = jresult.Value<int>("tabId");
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "CreateTab";
            msg["url"] = url;
            msg["active"] = active;
            msg["index"] = index;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait, iTimeout);

            return tabid;

        }

        /// <summary>
        /// Closes one tab, sending its id in the "tabIds" field. It always waits with the default
        /// 120000 ms limit, and it reports success only by writing to the console.
        /// </summary>
        public void CloseTab(int tabid)
        {
            if (!Alive())
            {
                return;
            }
            if (tabid < 0)
            {
                return;
            }
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<Boolean>("success"))
                            Console.WriteLine("closetab " + tabid);
                    }
                }
            };

            PrepareEventHandler(uuid,msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "CloseTab";
            msg["tabIds"] = tabid;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

        }

        /// <summary>
        /// Sends a named navigation command to a tab and returns the reply's retCode unchanged. A
        /// result of 0 also covers a dead socket, a null or empty command, a negative tabid, or no
        /// reply. TabExist uses this with "checktab".
        /// </summary>
        public int Navigation(string command, int tabid)
        {
            if (!Alive())
            {
                return 0;
            }
            if (command == null)
                return 0;
            if (command.Length == 0)
                return 0;
            if (tabid < 0)
            {
                return 0;
            }
            int retcode = 0;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        retcode = jresult.Value<int>("retCode");
                    }
                }

            };

            PrepareEventHandler(uuid, msgproc,wait);

            JObject msg = new JObject();
            msg["commandName"] = "NavigationCommand";
            msg["tabId"] = tabid;
            msg["command"] = command;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

            return retcode;
        }

        /// <summary>
        /// Navigates a tab to url and waits up to 120000 ms. The outcome isn't returned, so callers
        /// can't tell success from failure.
        /// </summary>
        public void Navigation(int tabid, string url)
        {
            if (!Alive())
            {
                return;
            }
            if (tabid < 0)
            {
                return;
            }
            if (url == null)
                return;
            if (url.Length == 0)
                return;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        int retcode= jresult.Value<int>("retCode");
                    }
                }

            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "Navigate";
            msg["tabId"] = tabid;
            if (!url.StartsWith("http:") && !url.StartsWith("https:") && !url.StartsWith("file:"))
            {
                url = "https://" + url;
            }
            msg["url"] = url;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

        }

        /// <summary>
        /// Reads one attribute of the element whose id is customId, returning "attrValue" when
        /// retCode is 1 and null otherwise. An empty customId is still sent, since only null is
        /// rejected.
        /// </summary>
        public string GetElementAttr(int tabid, string customId, string attr)
        {
            if (!Alive())
            {
                return null;
            }
            if (tabid < 0)
            {
                return null;
            }
            if (customId == null)
                return null;
            if (attr == null)
                return null;
            if (attr.Length == 0)
                return null;
            string attrVal = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            string val = jresult.Value<string>("attrValue");
                            attrVal = val;
                        }
                    }
                }
            };

            PrepareEventHandler(uuid,msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "GetHtmlAttribute";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["attrName"] = attr;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

            return attrVal;
        }

        /// <summary>
        /// Sets one attribute and returns the reply's retCode. A return of 0 covers both a call
        /// rejected by the checks above and a reply that never arrived.
        /// </summary>
        public int SetElementAttr(int tabid, string customId, string attr,string val)
        {
            if (!Alive())
            {
                return 0;
            }
            if (tabid < 0)
            {
                return 0;
            }
            if (customId == null)
                return 0;
            if (attr == null)
                return 0;
            if (attr.Length == 0)
                return 0;
            int retcode = 0;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        retcode = jresult.Value<int>("retCode");
                    }
                }

            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "SetHtmlAttribute";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["attrName"] = attr;
            msg["attrValue"] = val;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

            return retcode;
        }


        /// <summary>
        /// Runs script in the tab against the element customId, passing input along as data. The
        /// "result" value is returned only when retCode is 1 and isScriptErr is 0, otherwise null;
        /// a JSON null result also comes back as null.
        /// </summary>
        public object ExecuteScript(int tabid, string customId, string script, JToken input)
        {
            if (!Alive())
            {
                return null;
            }
            if (tabid < 0)
            {
                return null;
            }
            if (customId == null)
                return null;
            if (script == null)
                return null;
            if (script.Length == 0)
                return null;
            object resultobj = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        int retCode = jresult.Value<int>("retCode");
                        int isScriptErr = jresult.Value<int>("isScriptErr");
                        if (retCode == 1 && isScriptErr == 0)
                        {
                            resultobj = jresult.Value<object>("result");
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "InjectAndRunJs";
            msg["tabId"] = tabid;
            msg["customId"] = customId;
            msg["jsCode"] = script;
            msg["input"] = input;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

            return resultobj;
        }

        /// <summary>
        /// Focuses or unfocuses a window through UpdateWindow. Window ids of 0 or below are
        /// rejected, a stricter test than the negative check the tab methods use. Returns true only
        /// for retCode 1.
        /// </summary>
        public bool SetWindowFocused(int winId, bool focused, int iTimeout = -1)
        {
            if (!Alive())
            {
                return false;
            }
            if (winId <= 0)
            {
                return false;
            }
            Boolean bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            bsuc = true;
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["focused"] = focused;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,iTimeout);

            return bsuc;
        }
        /// <summary>
        /// Sends the same UpdateWindow request but with "state"; state is passed through as given,
        /// without checking its value.
        /// </summary>
        public bool SetWindowState(int winId, string state, int iTimeout = -1)
        {
            if (!Alive())
            {
                return false;
            }
            if (winId <= 0)
            {
                return false;
            }
            Boolean bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            bsuc = true;
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["state"] = state;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,iTimeout);

            return bsuc;
        }
        /// <summary>
        /// Sends UpdateWindow with width and height, which go out unchecked. True means the reply
        /// carried retCode 1.
        /// </summary>
        public bool SetWindowSize(int winId, int width, int height, int iTimeout = -1)
        {
            if (!Alive())
            {
                return false;
            }
            if (winId <= 0)
            {
                return false;
            }
            Boolean bsuc = false;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            bsuc = true;
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "UpdateWindow";
            msg["windowId"] = winId;
            msg["width"] = width;
            msg["height"] = height;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,iTimeout);

            return bsuc;
        }

        /// <summary>
        /// Finds tabs by url and title, leaving a null filter out of the request rather than
        /// sending it as null. Returns the "tabs" array on retCode 1, else null.
        /// </summary>
        public JArray QueryTab(string url, string title)
        {
            if (!Alive())
            {
                return null;
            }
            JArray obj = null;
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        if (jresult.Value<int>("retCode") == 1)
                        {
                            obj = jresult.Value<JArray>("tabs");
                        }
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "QueryTab";
            if (url != null)
                msg["url"] = url;
            if (title != null)
                msg["title"] = title;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

            return obj;
        }

        /// <summary>
        /// Makes a tab active with UpdateTab. Unlike most tab methods, it sends any tabid,
        /// including negatives, and it doesn't return the outcome.
        /// </summary>
        public void ActiveTab(int tabid)
        {
            if (!Alive())
            {
                return;
            }
            EventWaitHandle wait = new AutoResetEvent(false);
            string uuid = GetMessageId().ToString();
            MessageProcess msgproc = (message) =>
            {
                JObject jresult = JObject.Parse(message);
                if (jresult != null)
                {
                    if (jresult.HasValues)
                    {
                        int retCode=jresult.Value<int>("retCode");
                    }
                }
            };

            PrepareEventHandler(uuid, msgproc, wait);

            JObject msg = new JObject();
            msg["commandName"] = "UpdateTab";
            msg["tabId"] = tabid;
            msg["active"] = true;
            msg["uuid"] = uuid;

            SendAndWaitEventHandler(msg.ToString(), uuid, wait,-1);

        }

    }
}
