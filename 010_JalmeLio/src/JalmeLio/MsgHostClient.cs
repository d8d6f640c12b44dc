/*
 * Drives a browser-side message host over a local WebSocket with a blocking request/reply
 * protocol, where each public method builds a JSON command and returns a value taken from the
 * host's reply. Every command goes through ExecuteCommand, which first ensures a connection, then
 * stamps the command with a fresh numeric "uuid" and registers a waiter under that key in a shared
 * dictionary. After sending, it blocks the calling thread until _webSocket_OnMessage, running on
 * the socket's thread, finds the entry by the reply's "uuid", stores the reply and releases the
 * waiter. A reply whose "retCode" is 0 counts as a failure. Any other value, or no "retCode" at
 * all, runs the method's success callback, which copies fields out into locals that the method
 * then returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace JalmeLio
{
    /// <summary>
    /// One instance owns one socket and its connection flags, but request ids come from a static
    /// counter, so ids are unique across all instances in the process until the counter wraps.
    /// </summary>
    public class MsgHostClient
    {
        /// <summary>
        /// Shared by every instance and advanced only through Interlocked.Increment in
        /// GetRequestId, so the first id handed out is 1; past int.MaxValue it wraps to
        /// int.MinValue.
        /// </summary>
        private volatile static int _requestId = 0;

        #region Private Properties

        /// <summary>
        /// Signalled by the open, close or error handler so the connect task can stop waiting; it
        /// is reset before each connect attempt.
        /// </summary>
        private ManualResetEvent _connectEvent = new ManualResetEvent(false);

        /// <summary>
        /// Pending commands keyed by the string form of their request id; written and removed by
        /// ExecuteCommand on the caller's thread, read by _webSocket_OnMessage on the socket's
        /// thread.
        /// </summary>
        private ConcurrentDictionary<string, CommandObject> _commandObjects;

        /// <summary>
        /// Set true only by the open handler and false by the close handler; EnsureSocketConnected
        /// reconnects whenever it is false.
        /// </summary>
        private volatile bool _websocketConnected;

        /// <summary>
        /// True only while the connect task is between Connect and the end of its wait; it makes
        /// close and error events release _connectEvent and makes a second ConnectMessagingHost
        /// call return at once.
        /// </summary>
        private volatile bool _websocketConnecting;

        // websocket client
        private WebSocket _webSocket;

        #endregion

        #region Constructor and Destructor

        public MsgHostClient()
        {
            _commandObjects = new ConcurrentDictionary<string, CommandObject>();
        }

        /// <summary>
        /// Best-effort close of the socket when the object is collected; any exception from Close
        /// is swallowed so the finalizer cannot throw.
        /// </summary>
        ~MsgHostClient()
        {
            try
            {
                _webSocket?.Close();
            }
            catch
            {
                // do nothing
            }
        }

        #endregion

        #region Combine Interfance
        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled away unless the
        /// calling code defines DEBUG. Each call appends one timestamped line to a log file under a
        /// Logs folder in the roaming application data folder and creates the folder first if
        /// needed.
        /// </summary>
        [Conditional("DEBUG")]
        public void WriteLog(string log)
        {
            lock (LogLock)
            {
                var logFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var logFolderPath = System.IO.Path.Combine(logFolder, "EltaRen", "Logs");
                if (!System.IO.Directory.Exists(logFolderPath))
                {
                    System.IO.Directory.CreateDirectory(logFolderPath);
                }
                var filePath = System.IO.Path.Combine(logFolder, "EltaRen", "Logs", "support_firefox.log");
                using (var sw = System.IO.File.AppendText(filePath))
                {
                    log = String.Format("[{0}] - {1}", DateTime.Now.ToLocalTime(), log);
                    sw.WriteLine(log);
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Static, so writes from every instance to the one log file are serialized.
        /// </summary>
        private static object LogLock = new object();

        /// <summary>
        /// Connect to message host via websocket
        /// </summary>
        private void ConnectMessagingHost()
        {
            // Returns without connecting when another connect is already in progress, so the
            // caller continues with whatever socket state exists.
            if (this._websocketConnecting)
            {
                return;
            }

            // The old socket's handlers are detached before Close so its close or error events
            // cannot change the flags or signal _connectEvent for the new socket.
            if (this._webSocket != null)
            {
                try
                {
                    _webSocket.OnMessage -= _webSocket_OnMessage;
                    _webSocket.OnError -= _webSocket_OnError;
                    _webSocket.OnOpen -= _webSocket_OnOpen;
                    _webSocket.OnClose -= _webSocket_OnClose;
                    _webSocket.Close();
                }
                catch (Exception)
                {
                    // do nothing
                }
                finally
                {
                    _webSocket = null;
                }
            }

            Console.WriteLine("Connect to " + String.Format("ws://localhost:{0}/", NamedSharePort.Instance.Port));
            _webSocket = new WebSocket(String.Format("ws://localhost:{0}/", NamedSharePort.Instance.Port));
            _webSocket.OnMessage += _webSocket_OnMessage;
            _webSocket.OnError += _webSocket_OnError;
            _webSocket.OnOpen += _webSocket_OnOpen;
            _webSocket.OnClose += _webSocket_OnClose;
            Console.WriteLine("Start connect to the websocket server");

            lock (_webSocket)
            {
                // Connect runs inside a task so the caller can put an outer 5000 ms limit on it.
                // Within the task, the 3000 ms wait ends early when open, close or error signals
                // _connectEvent.
                var task = new Task(() =>
                    {
                        this._websocketConnecting = true;
                        this._connectEvent.Reset();
                        this._webSocket.Connect();
                        this._connectEvent.WaitOne(3000);
                        this._websocketConnecting = false;

                        // Only the open handler sets this flag, so an early release by close or
                        // error, or a full 3000 ms timeout, both end in this exception.
                        if (!this._websocketConnected)
                        {
                            throw new TimeoutException("Message host is not started!");
                        }
                    });
                task.Start();
                try
                {
                    // A false result means the task took longer than 5000 ms, which can happen if
                    // Connect itself blocks.
                    if (!task.Wait(5000))
                    {
                        throw new TimeoutException("Message host is not started!");
                    }
                }
                catch (AggregateException)
                {
                    // Any exception thrown inside the task, including the TimeoutException above
                    // or one from Connect, arrives wrapped in an AggregateException and is
                    // replaced here by a TimeoutException.
                    throw new TimeoutException("Can't connect to message host!");
                }
            }
        }
        /// <summary>
        /// Called at the start of every command; a socket that has closed is rebuilt here, so Stop
        /// followed by another command reconnects.
        /// </summary>
        private void EnsureSocketConnected()
        {
            if (!this._websocketConnected)
            {
                ConnectMessagingHost();
            }
        }
        /// <summary>
        /// Completes a successful connect: the flag must be set before the event, because the
        /// connect task reads the flag right after its wait ends.
        /// </summary>
        private void _webSocket_OnOpen(object sender, EventArgs e)
        {
            this._websocketConnected = true;
            this._connectEvent.Set();
            Console.WriteLine("Websocket connected");
        }

        /// <summary>
        /// Any close marks the client as disconnected. During a connect attempt it also releases
        /// the wait, so a refused handshake fails quickly instead of waiting the full 3000 ms.
        /// </summary>
        private void _webSocket_OnClose(object sender, CloseEventArgs e)
        {
            Console.WriteLine(String.Format("Socket disconnected {0}, {1}", e.Code, e.Reason));
            this._websocketConnected = false;
            if (this._websocketConnecting)
            {
                this._connectEvent.Set();
            }
        }

        /// <summary>
        /// Errors only matter during a connect attempt, where they release the wait early. At other
        /// times they are ignored and the connected flag is left unchanged.
        /// </summary>
        private void _webSocket_OnError(object sender, ErrorEventArgs e)
        {
            if (this._websocketConnecting)
            {
                this._connectEvent.Set();
            }
        }


        /// <summary>
        /// Runs on the socket's thread and matches a reply to its waiting command by "uuid". Binary
        /// frames are ignored, and a reply whose id is no longer registered, for example after its
        /// command timed out, is dropped.
        /// </summary>
        private void _webSocket_OnMessage(object sender, MessageEventArgs e)
        {
            // handle data from host
            if (e.IsText)
            {
                Console.WriteLine(String.Format("[ws received]: {0}", e.Data));
                // Parse throws on text that is not a JSON object, and that exception is raised on
                // the socket's thread rather than in the waiting caller.
                var result = JObject.Parse(e.Data);
                var uuid = result.Value<string>("uuid");
                CommandObject commandObj;
                if (this._commandObjects.TryGetValue(uuid, out commandObj))
                {
                    // Value<int?> gives null when "retCode" is absent, so only an explicit 0 takes
                    // this branch. The throw happens before Result is stored and before Waiter is
                    // set.
                    if (commandObj.ExceptionOnError && result.Value<int?>("retCode") == 0)
                    {
                        throw new Exception(String.Format("{0} failed.", result.Value<string>("commandName")));
                    }
                    // Result must be stored before Set, because the woken caller reads Result
                    // immediately.
                    commandObj.Result = result;
                    commandObj.Waiter.Set();
                }
            }
        }

        private int GetRequestId()
        {
            return Interlocked.Increment(ref _requestId);
        }

        /// <summary>
        /// Sends the command as compact JSON on one line and echoes it to the console; it assumes
        /// ConnectMessagingHost has already created _webSocket.
        /// </summary>
        private void SendCommand(JObject command)
        {
            var commandString = command.ToString(Formatting.None);
            Console.WriteLine(String.Format("[ws sent]: {0}", commandString));
            this._webSocket.Send(commandString);
        }

        /// <summary>
        /// Blocks for up to 3000 ms for the reply. It then calls failHandler only when "retCode" is
        /// present and equals 0, and calls successHandler in every other case. Exceptions thrown by
        /// either handler reach the caller of the public method.
        /// </summary>
        private void ExecuteCommand(JObject jCommand, Action<JObject> successHandler, Action<JObject> failHandler = null, bool exceptionOnError = false)
        {
            EnsureSocketConnected();

            // The waiter is disposed when this method returns; a reply arriving after a timeout
            // finds no dictionary entry and never touches it.
            using var waiter = new ManualResetEvent(false);
            // The id is sent as a string, so request 7 goes out as "uuid":"7" and the reply's
            // "uuid" must match that exact key text.
            var uuid = GetRequestId();
            var key = uuid.ToString();
            jCommand["uuid"] = uuid.ToString();
            var commandName = jCommand.Value<string>("commandName");
            var commandObj = new CommandObject { Waiter = waiter, ExceptionOnError = exceptionOnError };
            // The entry is registered before SendCommand so that even a very fast reply finds it.
            if (!_commandObjects.ContainsKey(key))
            {
                _commandObjects[key] = commandObj;
            }
            SendCommand(jCommand);
            // On timeout the entry is removed first so a late reply is ignored; the exception
            // message uses the command name, for example "Command CloseTab timeout!".
            if (!waiter.WaitOne(3000))
            {
                _commandObjects.TryRemove(key, out _);
                throw new Exception(String.Format("Command {0} timeout!", commandName));
            }

            CommandObject removedCommandObj;
            // The entry is removed here after the reply has been received; a command that times
            // out has it removed before the throw above.
            if (!_commandObjects.TryRemove(key, out removedCommandObj))
            {
                throw new Exception(String.Format("Command {0} result not existed", commandName));
            }
            // Result was stored by the message handler before Waiter was set, so it is present
            // here.
            var receivedResult = removedCommandObj.Result;
            // Worked cases: {"retCode":0} goes to failHandler, or to nothing when it is null;
            // {"retCode":1}, {"retCode":3} and a reply with no "retCode" all go to successHandler.
            if (receivedResult.ContainsKey("retCode") && receivedResult.Value<int>("retCode") == 0)
            {
                if (failHandler != null)
                {
                    failHandler(receivedResult);
                }
            }
            else
            {
                successHandler(receivedResult);
            }
        }

        /// <summary>
        /// Reduces an element id to the part sent to the host. Null or whitespace gives "", an
        /// integer string such as "42" is returned unchanged, "a|17" gives "17", and "a|b|c", "|5"
        /// and "abc" all give "".
        /// </summary>
        private string GetCustomId(string customId)
        {
            if (String.IsNullOrWhiteSpace(customId)) return String.Empty;
            int number;
            if (int.TryParse(customId, out number)) return customId;
            // IndexOf must be greater than 0, so a string that starts with the separator is not
            // split.
            if (customId.IndexOf("|") > 0)
            {
                var idSplitted = customId.Split('|');
                if (idSplitted.Length == 2)
                {
                    return idSplitted[1];
                }
            }
            return String.Empty;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Closing fires the close handler, which clears the connected flag; it requires a socket
        /// created by an earlier command.
        /// </summary>
        public void Stop()
        {
            _webSocket.Close();
        }

        /// <summary>
        /// Returns -1 unless a successful reply supplies "tabId"; the default of -1 for
        /// windowHandle is sent to the host unchanged.
        /// </summary>
        public int GetActiveTabId(int windowHandle = -1)
        {
            var command = new JObject
            {
                ["commandName"] = "GetActiveTabId",
                ["handle"] = windowHandle,
            };

            int tabId = -1;
            ExecuteCommand(command, (result) =>
            {
                tabId = result.Value<int>("tabId");
            });
            return tabId;
        }

        /// <summary>
        /// Returns -1 when the host reports failure, because no fail handler is supplied and the
        /// initial value is kept.
        /// </summary>
        public int GetWindowIdForTabId(int tabId)
        {
            var command = new JObject
            {
                ["commandName"] = "GetWindowIdForTabId",
                ["tabId"] = tabId,
            };

            int windowId = -1;
            ExecuteCommand(command, (result) =>
            {
                windowId = result.Value<int>("windowId");
            });
            return windowId;
        }

        /// <summary>
        /// The parameters pageRenderOfX and pageRenderOfY are sent under the keys "pageRenderOfsX"
        /// and "pageRenderOfsY". The returned id is reduced by GetCustomId, so an "x|12" reply
        /// yields "12" and a failed command yields "".
        /// </summary>
        public string GetHtmlFromPoint(int windowId, int screenX, int screenY, int windowLeft, int windowTop, int pageRenderOfX, int pageRenderOfY)
        {
            var command = new JObject
            {
                ["windowId"] = windowId,
                ["commandName"] = "GetHtmlFromPoint",
                ["screenX"] = screenX,
                ["screenY"] = screenY,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["pageRenderOfsX"] = pageRenderOfX,
                ["pageRenderOfsY"] = pageRenderOfY,
            };
            var customId = "";
            ExecuteCommand(command, (result) =>
            {
                customId = result.Value<string>("customId");
            });
            return GetCustomId(customId);
        }

        /// <summary>
        /// Get html element rectangle information, whose calculation method refer to https://developer.mozilla.org/en-US/docs/Web/API/Element/getBoundingClientRect
        /// </summary>
        /// <param name="tabId">Target tab Id</param>
        /// <param name="customId">Target element Id</param>
        /// <param name="useClientCoordinates">True, client coordinate; False, page coordinate</param>
        /// <param name="scrollIntoView">True, element into view before calculation; False</param>
        /// <param name="pageRenderOfsX">Render offset in page, X axis</param>
        /// <param name="pageRenderOfsY">Render offset in page, Y axis</param>
        /// <returns>Rectangle of html element</returns>
        public HtmlRect GetHtmlRectangle(int tabId, string customId, int useClientCoordinates, int scrollIntoView, int pageRenderOfsX, int pageRenderOfsY)
        {
            var command = new JObject
            {
                ["commandName"] = "GetHtmlRectangle",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["useClientCoordinates"] = useClientCoordinates,
                ["scrollIntoView"] = scrollIntoView,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY,
            };

            // On a failed command all four edges stay at their default values, because the success
            // callback never runs.
            var rect = new HtmlRect();
            ExecuteCommand(command, (result) =>
            {
                rect.Left = result.Value<int>("left");
                rect.Top = result.Value<int>("top");
                rect.Right = result.Value<int>("right");
                rect.Bottom = result.Value<int>("bottom");
            });
            return rect;
        }

        public int CreateTab(string url, bool activeTab = true, int position = 0)
        {
            var normalUrl = url;
            if (!normalUrl.StartsWith("http://") && !normalUrl.StartsWith("https://"))
            {
                normalUrl = "http://" + normalUrl;
            }
            var command = new JObject
            {
                ["commandName"] = "CreateTab",
                ["url"] = normalUrl,
                ["active"] = activeTab,
                ["index"] = position
            };

            int tabId = -1;
            ExecuteCommand(command, (result) =>
            {
                tabId = result.Value<int>("tabId");
            });
            return tabId;
        }

        /// <summary>
        /// Uses the same URL prefixing as CreateTab. It returns the tab id from the reply, or the
        /// tabId argument unchanged when the command fails.
        /// </summary>
        public int UpdateTab(int tabId, string url, bool activeTab)
        {
            var normalUrl = url;
            if (!normalUrl.StartsWith("http://") && !normalUrl.StartsWith("https://"))
            {
                normalUrl = "http://" + normalUrl;
            }
            var command = new JObject
            {
                ["commandName"] = "UpdateTab",
                ["tabId"] = tabId,
                ["url"] = normalUrl,
                ["active"] = activeTab,
            };

            ExecuteCommand(command, (result) =>
            {
                tabId = result.Value<int>("tabId");
            });
            return tabId;
        }
        /// <summary>
        /// The empty callback means a successful reply carries nothing to read; a failure with
        /// retCode 0 is silent and only a timeout throws.
        /// </summary>
        public void CloseTab(int tabId)
        {
            var command = new JObject
            {
                ["commandName"] = "CloseTab",
                ["tabId"] = tabId,
            };

            ExecuteCommand(command, (result) =>
            {
            });
        }
        /// <summary>
        /// The pattern goes out under the "url" key. On failure the result is an empty array, never
        /// null.
        /// </summary>
        public int[] QueryTab(string urlPattern)
        {
            var command = new JObject
            {
                ["commandName"] = "QueryTab",
                ["url"] = urlPattern,
            };
            var tabs = new int[] { };
            ExecuteCommand(command, (result) =>
            {
                tabs = result["tabs"].ToObject<int[]>();
            });
            return tabs;
        }
        /// <summary>
        /// Returns "" when the command fails, and whatever "attrValue" holds, possibly null, when
        /// it succeeds.
        /// </summary>
        public string GetHtmlAttribute(int tabId, string customId, string attrName)
        {
            var command = new JObject
            {
                ["commandName"] = "GetHtmlAttribute",
                ["tabId"] = tabId,
                ["attrName"] = attrName,
                ["customId"] = GetCustomId(customId),
            };
            var attrValue = "";
            ExecuteCommand(command, (result) =>
            {
                attrValue = result.Value<string>("attrValue");
            });
            return attrValue;
        }

        /// <summary>
        /// Get html element identification information
        /// </summary>
        /// <param name="tabId">Target tab Id</param>
        /// <param name="customId">Target element Id</param>
        /// <param name="computeIndex">True, compute the index of element and push back to return results; False, otherwise</param>
        /// <param name="parentId">Target element Id parameter of the element</param>
        /// <returns>Element identification information </returns>
        public JObject GetHtmlIdInfo(int tabId, string customId, int computeIndex = 0, string parentId = "")
        {
            var command = new JObject
            {
                ["commandName"] = "GetHtmlIdInfo",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["computeIndex"] = computeIndex,
                ["parentId"] = parentId,
            };

            // Returns null on failure. On success it returns the reply without its protocol fields
            // "retCode", "commandName" and "uuid", so the object can be passed to GetHtmlElemById.
            JObject idInfo = null;
            ExecuteCommand(command, (result) =>
            {
                result.Remove("retCode");
                result.Remove("commandName");
                result.Remove("uuid");
                idInfo = result;
            });
            return idInfo;
        }

        /// <summary>
        /// Get html element Id by html element information
        /// </summary>
        /// <param name="tabId">Target tab Id</param>
        /// <param name="idInfo">Html element identification information</param>
        /// <param name="parentCustomId">Target element Id parameter of the element, you can put the Id of frame or iframe</param>
        /// <returns>Html element Id</returns>
        public string GetHtmlElemById(int tabId, JObject idInfo, string parentCustomId = "")
        {
            // Only positive tab ids are accepted; 0 or negative throws before anything is sent.
            if (tabId <= 0) throw new ArgumentOutOfRangeException("tabId");
            if (idInfo == null) throw new ArgumentNullException("idInfo");
            // This is the caller's own object, not a copy. The command fields set here, plus the
            // "uuid" that ExecuteCommand adds, stay on the caller's idInfo after the call.
            var originIdInfo = idInfo;
            originIdInfo["commandName"] = "GetHtmlElemById";
            originIdInfo["tabId"] = tabId;
            originIdInfo["parentCustomId"] = parentCustomId;

            var outCustomId = "";
            ExecuteCommand(originIdInfo, (result) =>
            {
                outCustomId = result.Value<string>("customId");
            });
            return GetCustomId(outCustomId);
        }
        /// <summary>
        /// getFullText is sent as an integer flag with a default of 1; the method returns "" when
        /// the command fails.
        /// </summary>
        public string GetHtmlValue(int tabId, string customId, int getFullText = 1)
        {
            var command = new JObject
            {
                ["commandName"] = "GetHtmlValue",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["getFullText"] = getFullText,
            };

            var text = "";
            ExecuteCommand(command, (result) =>
            {
                text = result.Value<string>("value");
            });
            return text;
        }
        /// <summary>
        /// customId is sent exactly as given and is not reduced through GetCustomId, unlike most
        /// other element commands. A null input is sent as a JSON null.
        /// </summary>
        public object InjectAndRunJs(int tabId, string customId, string jsCode, JToken input = null)
        {
            var command = new JObject
            {
                ["commandName"] = "InjectAndRunJs",
                ["tabId"] = tabId,
                ["customId"] = customId,
                ["jsCode"] = jsCode,
                ["input"] = input
            };

            object outResult = null;
            ExecuteCommand(command, (result) =>
            {

                int retCode = result.Value<int>("retCode");
                int isScriptErr = result.Value<int>("isScriptErr");
                // A script error is only detected on the success path, so a reply with retCode 0
                // skips this check and the method returns null.
                if (isScriptErr == 1)
                {
                    var scriptError = result.Value<string>("result");
                    throw new Exception("Script error: " + scriptError);
                }

                // The result is returned as the raw JToken from the reply, or null when the reply
                // has no "result" key.
                if (result.ContainsKey("result"))
                {
                    outResult = result["result"];
                }
            });
            return outResult;
        }

        /// <summary>
        /// The supported-command check ignores case, but the text is sent as given, so "Back"
        /// passes and goes out as "Back". A null or blank command throws ArgumentNullException
        /// before any check.
        /// </summary>
        public void NavigationCommand(int tabId, string command)
        {
            if (String.IsNullOrWhiteSpace(command)) throw new ArgumentNullException("command");
            var supportCommands = new string[] { "back", "reload", "forward" };
            if (supportCommands.Contains(command.ToLower()))
            {
                var request = new JObject
                {
                    ["commandName"] = "NavigationCommand",
                    ["tabId"] = tabId,
                    ["command"] = command,
                };

                ExecuteCommand(request, (result) =>
                {
                });
            }
            else
            {
                throw new Exception(String.Format("Navigation command does not support {0}", command));
            }
        }

        /// <summary>
        /// The element id is reduced through GetCustomId before sending; there is no result to
        /// return, and only a timeout throws.
        /// </summary>
        public void SetHtmlAttribute(int tabId, string customId, string attrName, string attrValue)
        {
            var command = new JObject
            {
                ["commandName"] = "SetHtmlAttribute",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["attrName"] = attrName,
                ["attrValue"] = attrValue,
            };

            ExecuteCommand(command, (result) =>
            {
            });
        }

        /// <summary>
        /// Returns the reply's "customId" reduced through GetCustomId, so a failed command returns
        /// "".
        /// </summary>
        public string GetFocusedHtmlElement(int tabId)
        {
            var command = new JObject
            {
                ["commandName"] = "GetFocusedHtmlElement",
                ["tabId"] = tabId,
            };

            var customId = "";
            ExecuteCommand(command, (result) =>
            {
                customId = result.Value<string>("customId");
            });
            return GetCustomId(customId);
        }

        public void SetFocusedHtmlElement(int tabId, string customId)
        {
            var command = new JObject
            {
                ["commandName"] = "SetFocusedHtmlElement",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
            };

            ExecuteCommand(command, (result) =>
            {
            });
        }

        /// <summary>
        /// Get and set selected items on select element
        /// </summary>
        /// <param name="tabId">Target tab Id </param>
        /// <param name="customId">Select element Id</param>
        /// <param name="getAllItems">0, only selected items; 1, all items with selected one</param>
        /// <param name="itemsToSelect">empty, return selected items; otherwise, set selected items</param>
        /// <returns>Selected items list</returns>
        public JArray HtmlSelectedItems(int tabId, string customId, int getAllItems = 0, JArray itemsToSelect = null)
        {
            var command = new JObject
            {
                ["commandName"] = "HtmlSelectedItems",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["getAllItems"] = getAllItems,
                ["itemsToSelect"] = itemsToSelect,
            };

            // If the reply carries no "selectedItems", Value gives null, so callers can get null
            // as well as an empty array.
            var selectedItems = new JArray();
            ExecuteCommand(command, result =>
            {
                var extRetCode = result.Value<int>("retCode");
                // Codes 2 and 3 reach this switch because only retCode 0 is routed to the fail
                // handler. Code 2 throws SELECT_NOT_SUPPORTED, code 3 throws
                // SELECT_ITEMS_NOT_FOUND, and any other non-zero value reads the items.
                switch (extRetCode)
                {
                    case 2:
                        {
                            throw new Exception("SELECT_NOT_SUPPORTED");
                        }
                    case 3:
                        {
                            throw new Exception("SELECT_ITEMS_NOT_FOUND");
                        }
                    default:
                        selectedItems = result.Value<JArray>("selectedItems");
                        break;
                }
            }, null, false);

            return selectedItems;
        }

        /// <summary>
        /// The command is sent under the name "ClickHtmlElem". x and y default to -1 and are passed
        /// to the host as given.
        /// </summary>
        public void ClickElement(int tabId, string customId, int windowLeft, int windowTop, int flags, int x = -1, int y = -1)
        {
            var command = new JObject
            {
                ["commandName"] = "ClickHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["x"] = x,
                ["y"] = y,
                ["flags"] = flags,
            };

            ExecuteCommand(command, (result) =>
            {
            });
        }

        /// <summary>
        /// doCheck is sent as an integer flag; the window position defaults to 0,0.
        /// </summary>
        public void CheckHtmlElem(int tabId, string customId, int doCheck, int windowLeft = 0, int windowTop = 0)
        {
            var command = new JObject
            {
                ["commandName"] = "CheckHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["doCheck"] = doCheck,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
            };

            ExecuteCommand(command, (result) =>
            {
            });
        }

        public int GetHtmlIndex(int tabId, string customId, string parentId = "", JObject attrMap = null)
        {
            var command = new JObject
            {
                ["commandName"] = "GetHtmlIndex",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["parentId"] = parentId,
                ["attrMap"] = attrMap,
            };

            // -1 is returned when the host reports failure.
            int index = -1;
            ExecuteCommand(command, result =>
            {
                index = result.Value<int>("index");
            });
            return index;
        }

        /// <summary>
        /// Only a parent id containing the separator after its first character is reduced and
        /// returned. A plain value such as "5", an empty value and a failed command all give "".
        /// </summary>
        public String GetHtmlParentCustomId(int tabId, string customId)
        {
            var command = new JObject
            {
                ["commandName"] = "GetHtmlParentCustomId",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
            };
            var parentId = "";
            ExecuteCommand(command, result =>
            {
                parentId = result.Value<string>("parentCustomId");
            });
            if (parentId.IndexOf("|") > 0)
            {
                return GetCustomId(parentId);
            }
            return "";
        }
        /// <summary>
        /// Returns the entire reply, including "uuid", "commandName" and "retCode", or null when
        /// the command fails.
        /// </summary>
        public JObject GetTextFromScreenRect(int tabId, int windowId, int windowLeft, int windowTop, int left, int top, int width, int height, int pageRenderOfsX, int pageRenderOfsY)
        {
            var command = new JObject
            {
                ["commandName"] = "GetTextFromScreenRect",
                ["tabId"] = tabId,
                ["windowId"] = windowId,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["left"] = left,
                ["top"] = top,
                ["width"] = width,
                ["height"] = height,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY
            };
            JObject outResult = null;
            ExecuteCommand(command, result =>
            {
                outResult = result;
            });
            return outResult;
        }
        /// <summary>
        /// Both element ids are reduced through GetCustomId before sending.
        /// </summary>
        public JObject FindExtractPattern(int tabId, string customId1, string customId2)
        {
            var command = new JObject
            {
                ["commandName"] = "FindExtractPattern",
                ["tabId"] = tabId,
                ["customId1"] = GetCustomId(customId1),
                ["customId2"] = GetCustomId(customId2),
            };
            JObject outResult = null;
            ExecuteCommand(command, result =>
            {
                // Only "retCode" is stripped from the reply; "uuid" and "commandName" stay in the
                // returned object.
                outResult = result;
                outResult.Remove("retCode");
            });
            return outResult;
        }

        /// <summary>
        /// extractTable is an integer flag and columns is sent as given, including null.
        /// </summary>
        public JObject ExtractDataByPattern(int tabId, string customId, int extractTable, JArray columns)
        {
            var command = new JObject
            {
                ["commandName"] = "ExtractDataByPattern",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["extractTable"] = extractTable,
                ["columns"] = columns
            };
            JObject outResult = null;
            ExecuteCommand(command, result =>
            {
                // As in FindExtractPattern, the returned reply keeps "uuid" and "commandName" and
                // loses only "retCode".
                outResult = result;
                outResult.Remove("retCode");
            });
            return outResult;
        }

        /// <summary>
        /// Write text to html element, including form field (input, textarea)
        /// </summary>
        /// <param name="tabId">Target tab Id</param>
        /// <param name="customId">Target element Id</param>
        /// <param name="text">The text would be set to the element</param>
        /// <param name="append">False: override; True: append the text</param>
        public void WriteTextHtmlElem(int tabId, string customId, string text, bool append)
        {
            // append is sent as a JSON boolean; a failed write is silent and only a timeout
            // throws.
            var command = new JObject
            {
                ["commandName"] = "WriteTextHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["text"] = text,
                ["append"] = append
            };
            ExecuteCommand(command, result =>
            {
            });
        }

        /// <summary>
        /// Get html element attributes list
        /// </summary>
        /// <param name="tabId">Target tab Id</param>
        /// <param name="customId">Target element Id</param>
        /// <returns>Attributes list</returns>
        public JObject GetHtmlAttrValuesList(int tabId, string customId)
        {
            var command = new JObject
            {
                ["commandName"] = "GetHtmlAttrValuesList",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
            };

            JObject outResult = null;
            ExecuteCommand(command, (result) =>
            {
                // The explicit cast throws InvalidCastException if "htmlAttributes" holds a
                // non-object value. A missing key gives null, and a failed command also returns
                // null.
                outResult = (JObject)result["htmlAttributes"];
            });
            return outResult;
        }
        #endregion
    }
}
