/*
 * Drives a browser extension over a local WebSocket by sending JSON commands and blocking until
 * the matching reply arrives. Each command method takes a fresh id from GetMessageId and registers
 * a callback keyed by that id through PrepareEventHandler. It then sends the request with the same
 * id in its "uuid" field and waits on an AutoResetEvent inside SendAndWaitEventHandler. The
 * OnMessage handler installed by Connect reads "uuid" from each incoming message, removes the
 * matching callback and runs it; the callback parses the reply into a local captured by the
 * command method and signals the wait. Connect must have opened the socket first, because each
 * command returns its failure value while Alive is false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace WebBrowserPlugin
{
	class ChromeMessageClient
	{
		/// <summary>
		/// Guards creation and replacement of wsclient in Connect against the reads in Alive and
		/// Send.
		/// </summary>
		private readonly object lockclient = new object();
		private WebSocket wsclient;

		/// <summary>
		/// Static, so ids are shared by every instance and stay distinct within the process;
		/// starting from 0, the first id handed out is 1.
		/// </summary>
		public static int imessageid = 0;
		public static readonly object _lock = new object();
		/// <summary>
		/// Increments under _lock, so two threads starting commands at once never receive the same
		/// id.
		/// </summary>
		public static int GetMessageId()
		{
			lock (_lock)
			{
				imessageid = imessageid + 1;
				return imessageid;
			}
		}

		/// <summary>
		/// Reports true when the shared port appears either as a local TCP listener or as the local
		/// end of an active TCP connection. For example, if a listener is bound to that port, the
		/// first loop returns true and the connection list is never read.
		/// </summary>
		public static bool IsChromeRunning()
		{
			IPGlobalProperties ipGlobalProps = IPGlobalProperties.GetIPGlobalProperties();
			EndPoint[] arrEndPoints = ipGlobalProps.GetActiveTcpListeners();

			var port = NamedShareChromePort.Instance.Port;
			foreach (var iep in arrEndPoints)
			{
				int iport = ((IPEndPoint)iep).Port;
				if (iport == port)
				{
					return true;
				}
			}

			// Second pass catches the case where the port shows up only on an established
			// connection and not in the listener table.
			var connections = ipGlobalProps.GetActiveTcpConnections();
			foreach (TcpConnectionInformation conn in connections)
			{
				int iport = conn.LocalEndPoint.Port;
				if (iport == port)
				{
					return true;
				}
			}

			return false;
		}

		public delegate void MessageProcess(string message);

		private readonly object lockHandlers = new object();
		/// <summary>
		/// Pending replies as (key, handler) pairs in a list, so duplicate keys are allowed and
		/// RemoveMessageHandler takes only the first match.
		/// </summary>
		private List<Callback> messageHandlers = new List<Callback> { };

		public ChromeMessageClient()
		{
		}

		/// <summary>
		/// Finalizer closes a socket that was never closed explicitly.
		/// </summary>
		~ChromeMessageClient()
		{
			if (wsclient != null)
			{
				wsclient.Close();
				wsclient = null;
			}
		}

		public void AddMessageHandler(string req, EventHandler _handler)
		{
			lock (lockHandlers)
			{
				messageHandlers.Add(new Callback(req, _handler));
			}
		}

		/// <summary>
		/// Returns and removes the first handler whose key equals req, or null when none matches.
		/// Removing before the handler runs means a second reply carrying the same uuid finds
		/// nothing and is ignored.
		/// </summary>
		public EventHandler RemoveMessageHandler(string req)
		{
			EventHandler handler = null;
			lock (lockHandlers)
			{
				for (int n = 0; n < messageHandlers.Count; ++n)
				{
					if (messageHandlers[n].key == req)
					{
						handler = messageHandlers[n].handler;
						messageHandlers.RemoveAt(n);
						break;
					}
				}
			}
			return handler;
		}

		/// <summary>
		/// Runs every pending handler with the close or error arguments, then empties the list.
		/// Those arguments are not MessageEventArgs, so callbacks built by PrepareEventHandler skip
		/// parsing and only signal their wait, leaving each caller's result at its default.
		/// </summary>
		public void ClearMessageHandler(object sender, EventArgs evt)
		{
			lock (lockHandlers)
			{
				for (int n = 0; n < messageHandlers.Count; ++n)
				{
					messageHandlers[n].handler(sender, evt);
				}
				messageHandlers.Clear();
			}
		}

		/// <summary>
		/// Returns false when no socket has been created yet; otherwise reports the socket's
		/// IsAlive.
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
		/// Alive is checked first outside the lock, then wsclient is checked again inside it
		/// because Connect may have replaced or cleared it in between. Any exception from the send
		/// is swallowed and reported as false.
		/// </summary>
		public bool Send(string msg)
		{
			bool bSur = false;
			if (!Alive())
			{
				return bSur;
			}
			lock (lockclient)
			{
				if (wsclient != null)
				{
					try
					{
						UdpLog.log(msg);
						wsclient.Send(msg);
						bSur = true;
					}
					catch (Exception)
					{ }
				}
			}
			return bSur;
		}

		public bool Connect(int iTimeout)
		{
			if (Alive())
			{
				return true;
			}
			lock (lockclient)
			{
				if (wsclient != null)
				{
					wsclient.Close();
					wsclient = null;
				}
				// Released by OnOpen and closed in the finally below; a late OnOpen calling Set on
				// the closed handle throws, and the try in that handler absorbs it.
				EventWaitHandle connWait = new AutoResetEvent(false);
				string wsadr = "ws://127.0.0.1:" + NamedShareChromePort.Instance.Port;
				wsclient = new WebSocket(wsadr);
				wsclient.OnOpen += (sender, evt) =>
				{
					try
					{
						connWait.Set();
					}
					catch (Exception) { }
				};
				// Close and error both flush the pending handlers, so callers blocked in
				// SendAndWaitEventHandler wake up instead of waiting out their timeout.
				wsclient.OnClose += (sender, evt) =>
				 {
					 ClearMessageHandler(sender, evt);
				 };
				wsclient.OnError += (sender, evt) =>
				{
					ClearMessageHandler(sender, evt);
				};
				// Each reply is expected to be a JSON object whose "uuid" equals the request id
				// string; messages whose uuid matches no pending handler are dropped.
				wsclient.OnMessage += (sender, evt) =>
				{
					JObject jobj = JObject.Parse(evt.Data);
					if ((jobj != null) && (jobj.HasValues))
					{
						string msgid = jobj.Value<string>("uuid");
						EventHandler handler = RemoveMessageHandler(msgid);
						if (handler != null)
						{
							handler(sender, evt);
						}
					}
				};
				bool bSur = false;
				try
				{
					wsclient.Connect();
					// A negative timeout selects a fixed finite wait; passing -1 straight to
					// WaitOne would wait forever.
					if (iTimeout < 0)
					{
						bSur = connWait.WaitOne(30 * 4 * 10 * 1000/*120s*/);
					}
					else
					{
						bSur = connWait.WaitOne(iTimeout);
					}
				}
				catch (Exception)
				{ }
				finally
				{
					connWait.Close();
				}
				return bSur;
			}
		}

		/// <summary>
		/// Builds the callback that completes one request. Only MessageEventArgs carry reply text,
		/// so close and error notifications skip msgproc and only release the waiter.
		/// </summary>
		public void PrepareEventHandler(string req, MessageProcess msgproc, EventWaitHandle wait)
		{
			EventHandler eventHandler = (sender, evt) =>
			{
				if (evt is MessageEventArgs)
				{
					var msg = evt as MessageEventArgs;
					if (msg != null)
					{
						// Runs on the socket's receive thread and writes into the caller's
						// captured result before Set, so the caller sees the value once WaitOne
						// returns.
						msgproc.Invoke(msg.Data);
					}
				}
				// The handle may already be closed by SendAndWaitEventHandler after a timeout, so
				// a late Set is guarded.
				try
				{
					wait.Set();
				}
				catch (Exception) { }
			};
			AddMessageHandler(req, eventHandler);
		}

		/// <summary>
		/// The wait handle is closed on every path, so it must not be reused after this call. A
		/// negative timeout means a long wait, not an infinite one. When Send fails or the wait
		/// times out, the handler is removed here, because no reply will come to remove it.
		/// </summary>
		public void SendAndWaitEventHandler(string msg, string req, EventWaitHandle wait, int iTimeout)
		{
			if (Send(msg))
			{
				try
				{
					if (iTimeout < 0)
					{
						wait.WaitOne(30 * 4 * 10 * 1000/*120s*/);
					}
					else
					{
						wait.WaitOne(iTimeout);
					}
				}
				catch (Exception)
				{ }
				finally
				{
					// After a normal reply OnMessage has already removed the handler, so this
					// removal finds nothing; after a timeout it drops the stale entry.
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
		/// Yields true only when a reply arrives in time with retCode 1 and "ready" true; a timeout
		/// or any other reply leaves false.
		/// </summary>
		public bool PluginReady(int iTimeout)
		{
			if (!Alive())
			{
				return false;
			}
			bool ready = false;
			EventWaitHandle wait = new AutoResetEvent(false);
			// The same string is both the handler key and the "uuid" sent, which is how OnMessage
			// pairs the reply with this call.
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						ready = jobj.Value<bool>("ready");
					}
				}
			};
			// Registered before sending so that a reply arriving immediately still finds its
			// handler.
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "IsPluginReady";
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return ready;
		}

		/// <summary>
		/// Asks for an element lookup with tabId -1 and the url inside attrMap, then reads the tab
		/// id from "customId". For example "42" yields 42, while "abc" fails conversion and yields
		/// -1; a null url is sent as an empty string.
		/// </summary>
		public int GetTabId(string url, int index = 1, int iTimeout = -1)
		{
			if (!Alive())
			{
				return -1;
			}

			if (url == null)
			{
				url = "";
			}

			int tabId = -1;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						var strTabId = jobj.Value<string>("customId");
						if (strTabId != null && strTabId.Length > 0)
						{
							try
							{
								tabId = Convert.ToInt32(strTabId);
							}
							catch (Exception)
							{
								tabId = -1;
							}
						}
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "GetHtmlElemById";
			jobj_data["tabId"] = -1;
			jobj_data["index"] = index;
			JObject jobj_css = new JObject();
			jobj_css["url"] = url;
			jobj_data["attrMap"] = jobj_css;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return tabId;
		}

		/// <summary>
		/// Looks up an element in a tab and returns the part of "customId" after the first '|'. For
		/// example "7|node12" gives "node12", while "7|" or a value with no '|' gives null.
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
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						var strCustomDom = jobj.Value<string>("customId");
						if (strCustomDom != null && strCustomDom.Length > 0)
						{
							int pos = strCustomDom.IndexOf('|');
							if (pos >= 0)
							{
								elementId = strCustomDom.Substring(pos + 1);
								if (elementId.Length == 0)
								{
									elementId = null;
								}
							}
						}
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "GetHtmlElemById";
			jobj_data["tagName"] = tagname;
			jobj_data["tabId"] = tabid;
			// An index of 0 is sent as 1; other values, negatives included, pass through
			// unchanged.
			jobj_data["index"] = (index == 0) ? 1 : index;
			jobj_data["attrMap"] = attrmap;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return elementId;
		}

		/// <summary>
		/// Selects the HTML element with an empty tag name and the long default wait.
		/// </summary>
		public string GetRootDocument(int tabid)
		{
			JObject rootsel = new JObject();
			rootsel["css-selector"] = "HTML";
			return GetElementId(tabid, "", rootsel, 1, -1);
		}

		/// <summary>
		/// Reuses the navigation command with "checktab"; only a retCode of exactly 1 counts, and
		/// the 0 that Navigation returns for invalid input or no reply reads as false.
		/// </summary>
		public bool TabExist(int tabid)
		{
			int retcode = Navigation("checktab", tabid);
			if (retcode == 1)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Sends windowId -1 and returns the reply's "tabId" only when retCode is 1; otherwise -1.
		/// </summary>
		public int GetActiveTab(int iTimeout = -1)
		{
			if (!Alive())
			{
				return -1;
			}

			int tabid = -1;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						tabid = jobj.Value<int>("tabId");
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "GetActiveTabId";
			jobj_data["windowId"] = -1;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return tabid;
		}

		/// <summary>
		/// Unlike the other lookups this ignores retCode: any non-empty reply sets windowid, and a
		/// missing or null "windowId" becomes -1.
		/// </summary>
		public int GetWindowId(int tabid, int iTimeout = -1)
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
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					windowid = jobj.Value<int?>("windowId") ?? -1;
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "GetWindowIdForTabId";
			jobj_data["tabId"] = tabid;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return windowid;
		}

		/// <summary>
		/// Success here is read from a boolean "success" field rather than from retCode; the new
		/// tab's id is returned only when it is true.
		/// </summary>
		public int CreateTab(string url, bool active = true, int index = 1, int iTimeout = -1)
		{
			if (!Alive())
			{
				return -1;
			}

			if (url == null)
			{
				url = "";
			}

			int tabid = -1;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<bool>("success"))
					{
						tabid = jobj.Value<int>("tabId");
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "CreateTab";
			jobj_data["url"] = url;
			jobj_data["active"] = active;
			jobj_data["index"] = index;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return tabid;
		}

		/// <summary>
		/// Always uses the long wait and sends the single id under "tabIds"; a successful reply is
		/// only written to the console, and the method returns nothing.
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
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<bool>("success"))
					{
						Console.WriteLine("closetab " + tabid);
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "CloseTab";
			jobj_data["tabIds"] = tabid;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
		}

		/// <summary>
		/// Returns the reply's raw retCode, or 0 when the socket is down, the input is rejected or
		/// no reply arrives in time.
		/// </summary>
		public int Navigation(string command, int tabid)
		{
			if (!Alive())
			{
				return 0;
			}

			if (command == null)
			{
				return 0;
			}

			if (command.Length == 0)
			{
				return 0;
			}

			if (tabid < 0)
			{
				return 0;
			}

			int retcode = 0;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					retcode = jobj.Value<int>("retCode");
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "NavigationCommand";
			jobj_data["tabId"] = tabid;
			jobj_data["command"] = command;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
			return retcode;
		}

		/// <summary>
		/// Rejects an empty url or a negative tab before building the request, and reports no
		/// result to the caller.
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
			{
				return;
			}

			if (url.Length == 0)
			{
				return;
			}

			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					int retcode = jobj.Value<int>("retCode");
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "Navigate";
			jobj_data["tabId"] = tabid;
			if (!(url.StartsWith("http:") || url.StartsWith("https:") || url.StartsWith("file:")))
			{
				url = "https://" + url;
			}
			jobj_data["url"] = url;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
		}

		/// <summary>
		/// Null covers several outcomes: socket down, rejected input, timeout, or a retCode other
		/// than 1.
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
			{
				return null;
			}

			if (attr == null)
			{
				return null;
			}

			if (attr.Length == 0)
			{
				return null;
			}

			string attrVal = null;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						attrVal = jobj.Value<string>("attrValue");
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "GetHtmlAttribute";
			jobj_data["tabId"] = tabid;
			jobj_data["customId"] = customId;
			jobj_data["attrName"] = attr;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
			return attrVal;
		}

		/// <summary>
		/// Returns the reply's retCode as is, or 0 for rejected input or when no reply arrives in
		/// time.
		/// </summary>
		public int SetElementAttr(int tabid, string customId, string attr, string val)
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
			{
				return 0;
			}

			if (attr == null)
			{
				return 0;
			}

			if (attr.Length == 0)
			{
				return 0;
			}

			int retcode = 0;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					retcode = jobj.Value<int>("retCode");
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "SetHtmlAttribute";
			jobj_data["tabId"] = tabid;
			jobj_data["customId"] = customId;
			jobj_data["attrName"] = attr;
			jobj_data["attrValue"] = val;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
			return retcode;
		}

		/// <summary>
		/// Injects script into the tab with the given element id and input token, always using the
		/// long wait.
		/// </summary>
		public Object ExecuteScript(int tabid, string customId, string script, JToken input)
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
			{
				return null;
			}

			if (script == null)
			{
				return null;
			}

			if (script.Length == 0)
			{
				return null;
			}

			Object scriptResult = null;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					int retcode = jobj.Value<int>("retCode");
					int isScriptErr = jobj.Value<int>("isScriptErr");
					// A result is kept only when the command succeeded and the script reported no
					// error; otherwise null is returned.
					if ((retcode == 1) && (isScriptErr == 0))
					{
						scriptResult = jobj.Value<Object>("result");
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "InjectAndRunJs";
			jobj_data["tabId"] = tabid;
			jobj_data["customId"] = customId;
			jobj_data["jsCode"] = script;
			jobj_data["input"] = input;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
			return scriptResult;
		}

		/// <summary>
		/// Window ids of 0 or below are rejected, whereas the tab methods reject only negative ids.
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

			bool bsuc = false;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						bsuc = true;
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "UpdateWindow";
			jobj_data["windowId"] = winId;
			jobj_data["focused"] = focused;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return bsuc;
		}

		/// <summary>
		/// Sends the same UpdateWindow command as SetWindowFocused but carries only the state
		/// field; true only on retCode 1.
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

			bool bsuc = false;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						bsuc = true;
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "UpdateWindow";
			jobj_data["windowId"] = winId;
			jobj_data["state"] = state;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return bsuc;
		}

		/// <summary>
		/// Another UpdateWindow request, this time carrying only width and height; true only on
		/// retCode 1.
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

			bool bsuc = false;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						bsuc = true;
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "UpdateWindow";
			jobj_data["windowId"] = winId;
			jobj_data["width"] = width;
			jobj_data["height"] = height;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, iTimeout);
			return bsuc;
		}

		/// <summary>
		/// Leaves "url" or "title" out of the request when null, so only supplied filters are sent;
		/// returns the "tabs" array on retCode 1, else null.
		/// </summary>
		public JArray QueryTab(string url, string title)
		{
			if (!Alive())
			{
				return null;
			}
			JArray jTabInfo = null;
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					if (jobj.Value<int>("retCode") == 1)
					{
						jTabInfo = jobj.Value<JArray>("tabs");
					}
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "QueryTab";
			if (url != null)
			{
				jobj_data["url"] = url;
			}
			if (title != null)
			{
				jobj_data["title"] = title;
			}
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
			return jTabInfo;
		}

		/// <summary>
		/// Sends no check on tabid and discards the reply's retCode, so the caller cannot tell
		/// whether the tab was activated.
		/// </summary>
		public void ActiveTab(int tabid)
		{
			if (!Alive())
			{
				return;
			}
			EventWaitHandle wait = new AutoResetEvent(false);
			string req = GetMessageId().ToString();
			MessageProcess msgproc = (string message) =>
			{
				JObject jobj = JObject.Parse(message);
				if ((jobj != null) && (jobj.HasValues))
				{
					int retcode = jobj.Value<int>("retCode");
				}
			};
			PrepareEventHandler(req, msgproc, wait);
			JObject jobj_data = new JObject();
			jobj_data["commandName"] = "UpdateTab";
			jobj_data["tabId"] = tabid;
			jobj_data["active"] = true;
			jobj_data["uuid"] = req;
			SendAndWaitEventHandler(jobj_data.ToString(), req, wait, -1);
		}
	}
}
