/*
 * Entry point of the native messaging host. It picks the browser from the launch arguments, allows
 * one instance per browser, and serves a loopback WebSocket on a port shared through the Ports
 * singletons. Commands from socket clients are either answered from MessageHandler's window map or
 * forwarded to the extension over standard output. One task reads standard input and routes
 * replies to CallbackManager and other messages to MessageHandler; another delivers the replies.
 * When standard input ends, Main closes every client socket and returns.
 */
using Fleck;
using Newtonsoft.Json.Linq;
using System;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.MemoryMappedFiles;
using System.IO;

namespace NorraVio
{
 using NorraVio.Ports;

 class Program
 {
  private static readonly ReaderWriterLockSlim LogWriteLock = new ReaderWriterLockSlim();
  private static object LogLock = new object();
  /// <summary>
  /// Part of the log file name. Main sets it before its own first WriteLog, and any write before
  /// that lands in the chrome log.
  /// </summary>
  private static string _browser = "chrome";

  [STAThread]
  static void Main(string[] args)
  {
   var host = "127.0.0.1";
   var port = 9876;
   var browser = "chrome";

   if (args.Length > 1)
   {
    var arg1 = args[0];

    if (arg1.StartsWith("chrome-extension://"))
    {
     browser = "chrome";
    }
    else if (arg1.EndsWith("manifest_ff.json"))
    {
     browser = "firefox";
    }
   }

   bool createdNew = false;
   // One named mutex per browser lets only one host per browser run; a second launch exits with
   // code 0.
   Mutex mtx = new Mutex(true, "ELTAREN_MSGHOT_V3_" + browser, out createdNew);
   if (!createdNew)
   {
    Environment.Exit(0);
   }

   var clientConnections = new ConcurrentDictionary<int, IWebSocketConnection>();

   AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
   AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;


   // Any failure opening the shared port memory is written to standard error and ends Main before
   // a server starts.
   try
   {
    switch (browser)
    { 
    case "firefox":
     port = FirefoxSharePort.Instance.Port;
     break;
    case "chrome":
     port = ChromeSharePort.Instance.Port;
     break;
    default:
     throw new NotSupportedException("Browser " + browser + " not supported!");
    }
   }
   catch(Exception ex)
   {
    Console.Error.WriteLine(ex);
    return;
   }

   var pluginMessager = new PluginMessager();
   var messageHandler = new MessageHandler(pluginMessager);

   FleckLog.LogAction = (level, message, ex) =>
   {
    Console.Error.WriteLine(String.Format("[{0}] {1}", level, message));
   };

   var ableToUsePort = 0;
   // When the shared port already has a listener, the random free port from IsPortAvailable
   // replaces it. That port is written back to shared memory, so processes reading it find this
   // server.
   if (!IsPortAvailable(port, out ableToUsePort))
   {
    port = ableToUsePort;
    Console.Error.WriteLine(string.Format("Found new port: {0}", ableToUsePort));

    switch (browser)
    {
    case "firefox":
     FirefoxSharePort.Instance.Port = port;
     break;
    case "chrome":
     ChromeSharePort.Instance.Port = port;
     break;
    default:
     throw new NotSupportedException("Browser " + browser + " not supported!");
    }
   }

   _browser = browser;
   WriteLog("Start server for " + browser);
   var server = new WebSocketServer(string.Format("ws://{0}:{1}", host, port));
   var callbackManager = new CallbackManager();

   server.Start(socket =>
   {
    var connectionInfo = socket.ConnectionInfo;

    socket.OnOpen = () =>
    {
     // A web page's socket names the page in its Origin; the automation clients, desktop programs, send none.
     if (!String.IsNullOrEmpty(connectionInfo.Origin))
     {
      WriteLog("[WsServer] Refused a connection from " + connectionInfo.Origin);
      socket.Close();
      return;
     }
     // Keyed by the client's port; since every client comes over loopback, no two open connections
     // share one.
     clientConnections.TryAdd(connectionInfo.ClientPort, socket);
     Console.Error.WriteLine("[WsServer] Application connected!");
     WriteLog(String.Format("[WsServer] Application connected @ {0}:{1}", connectionInfo.ClientIpAddress, connectionInfo.ClientPort));
    };

    socket.OnClose = () =>
    {
     IWebSocketConnection cnn;
     // Close and error both remove the entry, and only the handler that removes it closes the
     // socket.
     if (clientConnections.TryRemove(connectionInfo.ClientPort, out cnn) && null != cnn)
     {
      cnn.Close();
     }
     Console.Error.WriteLine("[WsServer] Application closed!");
     WriteLog(String.Format("[WsServer] Application closed @ {0}:{1}", connectionInfo.ClientIpAddress, connectionInfo.ClientPort));
    };

    socket.OnError = (e) =>
    {
     IWebSocketConnection cnn;
     if (clientConnections.TryRemove(connectionInfo.ClientPort, out cnn) && null != cnn)
     {
      cnn.Close();
     }
     WriteLog(String.Format("[WsServer] Application Error @ {0}:{1}", connectionInfo.ClientIpAddress, connectionInfo.ClientPort));
     WriteLog(e != null ? e.ToString() : null);     
    };

    socket.OnMessage = message =>
    {
     Console.Error.WriteLine("[WsServer] Received Command : " + message);
     if (String.IsNullOrWhiteSpace(message))
     {
      return;
     }

     var msgObj = JObject.Parse(message);
     string uuid = msgObj.Value<string>("uuid");
     string commandName = msgObj.Value<string>("commandName");

     // This command never reaches the extension. The handle comes from MessageHandler's map, -1
     // for an unknown window, and any error, such as a non-numeric windowId, also answers -1.
     if ("GetChromeWindowHandle".Equals(commandName))
     {
      try
      {
       int windowId = msgObj.Value<int>("windowId");
       int handle = MessageHandler.GetWindowHandleByWindowId(windowId);
       var response = new JObject
       {
        ["uuid"] = uuid,
        ["commandName"] = commandName,
        ["handle"] = handle
       };

       socket.Send(response.ToString(Newtonsoft.Json.Formatting.None));
      }
      catch(Exception ex)
      {
       WriteLog(ex.ToString());
       socket.Send(new JObject { ["uuid"] = uuid, ["commandName"] = commandName, ["handle"] = -1 }.ToString(Newtonsoft.Json.Formatting.None));
      }
      return;
     }
     else if("GetActiveTabId".Equals(commandName))
     {
      try
      {
       int handle = msgObj.Value<int>("handle");
       int windowId = MessageHandler.GetWindowIdByHandle(handle);
       msgObj["windowId"] = windowId;
       msgObj.Remove("handle");

       message = msgObj.ToString(Newtonsoft.Json.Formatting.None);
      }
      catch (Exception ex)
      {
       WriteLog(ex.ToString());
       
      }
     }

     // Every other command goes to the extension. The context registered here lets CallbackManager
     // send the reply, with uuid and commandName restored, back to this socket.
     pluginMessager.SendRequest(message, requestId => callbackManager.RegisterCallbackContext(requestId, uuid, commandName, socket));
    };
   });
   Console.Error.WriteLine("[WsServer] Web socket server started!");


   var localEvent = new ManualResetEvent(false);
   var nativeMsgInPumpTask = new Task(() =>
   {
    while (true)
    {
     var message = pluginMessager.ReadMessage();
     // An empty string means standard input ended or sent a bad frame. The loop stops and
     // localEvent releases Main.
     if (String.IsNullOrEmpty(message))
     {
      Console.Error.WriteLine("All chrome closed! Exit.");
      break;
     }

     Console.Error.WriteLine(">> Incoming message." + message);

     if (!String.IsNullOrEmpty(message))
     {
      try
      {
       var msg = JObject.Parse(message);
       int returnId = msg.Value<int>("returnId");
       // A positive returnId marks a reply to an earlier SendRequest. A missing returnId reads as
       // 0, so the message is handled as a command from the extension.
       if (returnId > 0)
       {
        callbackManager.PushMessage(message);
       }
       else
       {
        messageHandler.HandleCommand(message);
       }
             
      }
      catch (Exception ex)
      {
       Console.Error.WriteLine(ex);
      }
     }
    }

    localEvent.Set();
   });
   nativeMsgInPumpTask.Start();

   var callbackManagerTask = new Task(() => {
    // Start blocks until the reply queue closes. An exception that ends it is appended to
    // msghost.log under the local application data folder.
    try
    {
     callbackManager.Start();
    }
    catch (Exception ex)
    {
     Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltaRen", "Logs"));
     using (StreamWriter w = File.AppendText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EltaRen", "Logs", "msghost.log")))
     {
      w.WriteLine(ex.ToString());
      w.Close();
     }
    }
   });
   callbackManagerTask.Start();

   // Main waits here until the stdin task finishes, then closes the sockets still registered.
   localEvent.WaitOne(-1);
   Console.Error.WriteLine("Eltaren Message host exit.");

   foreach (var wsCnn in clientConnections.Values)
   {
    try
    {
     WriteLog(String.Format("Try to close client: {0}:{1}", wsCnn.ConnectionInfo.ClientIpAddress, wsCnn.ConnectionInfo.ClientPort));
     wsCnn.Close();
    }
    catch (Exception ex)
    {
     WriteLog("Close client error: " + ex.Message);
    }
   }
   WriteLog("Process exited due to all " + browser + " closed");
   // Referencing mtx here keeps the single-instance mutex from being collected, and so released,
   // before Main ends.
   GC.KeepAlive(mtx);
  }

  static void CurrentDomain_ProcessExit(object sender, EventArgs e)
  {
   WriteLog("Process exited");
  }

  static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
  {
   WriteLog(e.ExceptionObject.ToString());
  }

  /// <summary>
  /// Appends a timestamped line to msghost_&lt;browser&gt;.log under the ApplicationData folder.
  /// The write lock serializes callers on different threads. A failure is printed to standard error
  /// and rethrown.
  /// </summary>
  public static void WriteLog(string log)
  {
   String logFolder;
   
   try
   {
    LogWriteLock.EnterWriteLock();
    logFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaRen", "Logs");

    if (!Directory.Exists(logFolder))
    {
     Directory.CreateDirectory(logFolder);
    }

    using (StreamWriter w = File.AppendText(Path.Combine(logFolder, "msghost_" + _browser + ".log")))
    {
     w.WriteLine("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] - " + log);
     w.Close();
    }
   }
   catch (Exception ex)
   {
    Console.Error.WriteLine(ex);
    throw;
   }
   finally
   {
    LogWriteLock.ExitWriteLock();
   }
  }

  /// <summary>
  /// Takes one snapshot of the active TCP listeners and returns whether port is absent from it.
  /// randomPort is always redrawn from 9000 to 65534 until it misses the snapshot, whether or not
  /// it is used.
  /// </summary>
  static bool IsPortAvailable(int port, out int randomPort)
  {
   var activePorts = IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveTcpListeners()
                    .Select(p => p.Port);

   var random = new Random();
   randomPort = random.Next(9000, 65535);

   while (activePorts.Contains(randomPort))
   {
    randomPort = random.Next(9000, 65535);
   }

   return !activePorts.Contains(port);
  }
 }
}
