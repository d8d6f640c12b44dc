/*
 * Routes replies from the browser side back to the WebSocket that asked for them. The request path
 * registers one context per request id, and replies are pushed onto a bounded queue. Start, run on
 * its own task, drains that queue until Stop closes it. Each reply swaps its returnId for the
 * caller's commandName and uuid, is sent to the stored socket, and then its context is dropped.
 */
using System;
using Fleck;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace NorraVio
{
 public class CallbackContext
 {
  public IWebSocketConnection Socket { get; set; }

  public String CommandName { get; set; }

  public String UUID { get; set; }
 }

 public class CallbackManager
 {
  public CallbackManager()
  {
  }

  public void Start()
  {
   while (true)
   {
    String message;
    // TryDequeue returns false only after Close and once the queue is empty, so pending replies
    // are still delivered before the loop ends.
    if (!_messages.TryDequeue(out message))
    {
     break;
    }

    if (!String.IsNullOrWhiteSpace(message))
    {
     _logger.Info("[CallbackManager] Get Result message from queue!" + message);
     // Malformed JSON throws here and leaves Start, which ends reply delivery.
     var msgObj = JObject.Parse(message);
     JToken requestIdToken;

     if (msgObj.TryGetValue("returnId", out requestIdToken))
     {
      int requestId = requestIdToken.Value<int>();
      CallbackContext context;

      if (_callbackContexts.TryGetValue(requestId, out context))
      {
       msgObj.Remove("returnId");
       msgObj["commandName"] = context.CommandName;
       msgObj["uuid"] = context.UUID;

       _logger.Info("[CallbackManager] Sending data to ws: " + msgObj.ToString(Newtonsoft.Json.Formatting.None));

       CallbackContext removed;
       try
       {
        context.Socket.Send(msgObj.ToString(Newtonsoft.Json.Formatting.None));
       }
       catch (Exception ex)
       {
        _logger.Error("[CallbackManager] Error occured: " + ex.Message);
       }
       // The context is removed even when Send throws, so each request id is answered at most
       // once. A later reply with the same id is logged as not existing and dropped.
       _callbackContexts.TryRemove(requestId, out removed);
      }
      else
      {
       _logger.Error(String.Format("{0} not existed!", requestId));
      }
     }
     else
     {
      _logger.Error("[CallbackManager] No returnId included");
     }
    }
   }

   _logger.Info("[CallbackManager] Queue closed");
  }

  public void Stop()
  {
   _messages.Close();
  }

  public void PushMessage(String message)
  {
   _logger.Info("[CallbackManager] Push Result message into queue!");
   _messages.Enqueue(message);
  }

  public void RegisterCallbackContext(int requestId, string uuid, string commandName, IWebSocketConnection socket)
  {
   // A second registration with the same id keeps the first context.
   if (!_callbackContexts.ContainsKey(requestId))
   {
    _callbackContexts.TryAdd(requestId, new CallbackContext()
    {
     Socket = socket,
     CommandName = commandName,
     UUID = uuid
    });
   }
  }

  private readonly ConcurrentDictionary<int, CallbackContext> _callbackContexts = new ConcurrentDictionary<int, CallbackContext>();
  private readonly BlockingQueue<String> _messages = new BlockingQueue<string>(256);
  private readonly Logger _logger = new Logger(typeof(CallbackManager));
 }
}
