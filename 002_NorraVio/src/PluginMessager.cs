/*
 * Speaks the browser native-messaging framing over this process's standard streams: a 4-byte
 * length in native byte order, then that many bytes of UTF-8 JSON. Outgoing requests get a fresh
 * requestId and outgoing replies a returnId. Both are written under one lock, so frames never
 * interleave.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorraVio
{
 public class PluginMessager
 {
  public PluginMessager()
  {
  }

  private readonly Logger _logger = new Logger(typeof(PluginMessager));

  private static volatile int _requestCounter = 0;
  private static readonly object Locker = new object();

  // beforeSend gets the request's id before it is sent, so that a fast reply finds its callback.
  public int SendRequest(String message, Action<int> beforeSend = null)
  {
   lock (Locker)
   {
    // The counter only changes inside the lock, so ids are unique and rise from 1 in send order.
    ++_requestCounter;
    beforeSend?.Invoke(_requestCounter);
    var msg = JObject.Parse(message);
    msg["requestId"] = _requestCounter;

    string modifiedMessage = JsonConvert.SerializeObject(msg);

    // convert length to bytes for necessary bytes-to-int conversion
    byte[] data = System.Text.Encoding.UTF8.GetBytes(modifiedMessage);
    int length = data.Length;

    using (var stdout = Console.OpenStandardOutput())
    {
     stdout.Write(BitConverter.GetBytes(length), 0, 4);
     stdout.Write(data, 0, length);
    }
    return _requestCounter;
   }
  }

  public void SendResponse(String message, int returnId)
  {
   var msg = JObject.Parse(message);
   msg["returnId"] = returnId;

   lock (Locker)
   {
    string modifiedMsg = JsonConvert.SerializeObject(msg);
    byte[] data = System.Text.Encoding.UTF8.GetBytes(modifiedMsg);
    int length = data.Length;

    using (var stdout = Console.OpenStandardOutput())
    {
     stdout.Write(BitConverter.GetBytes(length), 0, 4);
     stdout.Write(data, 0, length);
    }
   }    
  }

  public string ReadMessage()
  {
   using (var stdin = Console.OpenStandardInput())
   {
    byte[] lengthBuffer = new byte[4];
    // A short header, a non-positive length or a stream that ends mid-body all return an empty
    // string, which the reader loop takes as the end of input.
    if (stdin.Read(lengthBuffer, 0, 4) != 4)
    {
     return "";
    }

    int length = BitConverter.ToInt32(lengthBuffer, 0);
    if (length <= 0)
    {
     return "";
    }
    byte[] buffer = new byte[length];
    int offset = 0;
    // Read may return fewer bytes than asked for, so it loops until the whole body is in.
    while (offset < length)
    {
     int read = stdin.Read(buffer, offset, length - offset);
     if (read <= 0)
     {
      return "";
     }
     offset += read;
    }

    return System.Text.Encoding.UTF8.GetString(buffer);
   }
  }
 }
}
