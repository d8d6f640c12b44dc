/*
 * Serves the commands that the browser extension sends to this host. It keeps a static map from
 * browser window ids to the native main-window handles of chrome processes. HandleCommand parses
 * each message, runs the named branch and answers through PluginMessager.SendResponse, using the
 * message's requestId as the returnId. Register and unregister commands fill and empty the map,
 * and Program's socket handlers read it through the static lookups.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NorraVio
{
 public class MessageHandler
 {
  /// <summary>
  /// Values stay distinct because registration only adds handles missing from the map, and
  /// GetWindowIdByHandle's Single relies on this.
  /// </summary>
  private static readonly Dictionary<int,int> CurrentWindowHandles = new Dictionary<int,int>();

  public MessageHandler(PluginMessager pluginMessager)
  {
   _pluginMessager = pluginMessager;
  }

  IList<int> GetChromeMainWindowHandles()
  {
   var all = Process.GetProcessesByName("chrome");
   // Processes without a top-level window report a zero handle and are left out.
   var processes = from p in all where p.MainWindowHandle.ToInt32() > 0 select p;
   var handles = new List<int>(from x in processes select x.MainWindowHandle.ToInt32());
   foreach (var p in all) p.Dispose();
   return handles;
  }

  int GetChromeMainHandle()
  {
   var processes = Process.GetProcessesByName("chrome");
   foreach (var p in processes)
   {
    if (p.MainWindowHandle.ToInt32() > 0) return p.MainWindowHandle.ToInt32();
   }
   return 0;
  }

  public static int GetWindowHandleByWindowId(int windowId)
  {
   // Window id 0 stands for any registered window and yields the first entry. An unknown id, or 0
   // with an empty map, yields -1.
   if (windowId == 0 && CurrentWindowHandles.Any())
   {
    return CurrentWindowHandles.First().Value;
   }
   else if(CurrentWindowHandles.ContainsKey(windowId))
   {
    return CurrentWindowHandles[windowId];
   }

   return -1;
  }

  public static int GetWindowIdByHandle(int handle)
  {
   if (CurrentWindowHandles.ContainsValue(handle))
   {
    return CurrentWindowHandles.Single(p => p.Value == handle).Key;
   }

   return -1;
  }

  public void HandleCommand(string message)
  {
   JObject input = JObject.Parse(message);
   var commandName = input.Value<string>("commandName");

   switch (commandName)
   {
   case "LoadScripts":
    {
     _pluginMessager.SendResponse(OnLoadScripts(), input.Value<int>("requestId"));
    }
    break;

   case "RegisterNewlyCreatedWindowId":
    {
     var createWindowId = input.Value<int>("windowId");
     Console.Error.WriteLine(input.ToString(Formatting.None));
     // A new window is matched by set difference: the chrome handles now present minus those
     // already recorded. With {5: 100} recorded and handles [100, 200] found, the difference is
     // [200], so the new window id maps to 200. With zero or several new handles nothing is
     // recorded and the reply is an empty object.
     if (!CurrentWindowHandles.ContainsKey(createWindowId))
     {
      var currentHandles=GetChromeMainWindowHandles();
      Console.Error.WriteLine(JsonConvert.SerializeObject(currentHandles));
      var recordedHandles = CurrentWindowHandles.Values.ToArray();
      var diffHandleList = currentHandles.Except(recordedHandles).ToList();

      if (diffHandleList.Count() == 1)
      {
       CurrentWindowHandles.Add(createWindowId, diffHandleList[0]);
       _pluginMessager.SendResponse(JsonConvert.SerializeObject(new { handle = diffHandleList[0] }), input.Value<int>("requestId"));
       // This break leaves the switch, which skips the empty-object reply below.
       break;
      }
     }
     else
     {
      _pluginMessager.SendResponse(JsonConvert.SerializeObject(new { handle = CurrentWindowHandles[createWindowId] }), input.Value<int>("requestId"));
      break;
     }
     _pluginMessager.SendResponse("{}", input.Value<int>("requestId"));
    }
    break;

   case "UnregisterWindowId":
    {
     var removeWindowId = input.Value<int>("windowId");
     if (CurrentWindowHandles.ContainsKey(removeWindowId))
     {
      CurrentWindowHandles.Remove(removeWindowId);
     }
     // Replies even when the id was never registered, so the caller always gets an answer.
     _pluginMessager.SendResponse("{}", input.Value<int>("requestId"));
    }
    break;

   case "GetMatchSelectorInfo":
    {      

     _pluginMessager.SendResponse("{ \"matchSelectorInfo\":[] }", input.Value<int>("requestId"));
    }
    break;

   case "DispatchMouseEvent":
    {

     _pluginMessager.SendResponse("{}", input.Value<int>("requestId"));
    }
    break;

   case "DispatchKeyboardEvent":
    {

     _pluginMessager.SendResponse("{}", input.Value<int>("requestId"));
    }
    break;
   // Unknown command names get no response at all.
   default:
    break;
   }
  }

  /// <summary>
  /// Builds a JSON object from each resource file name to its script text. background.js and
  /// content.js are added under the keys background and content. A name listed twice throws from
  /// Dictionary.Add.
  /// </summary>
  private string OnLoadScripts()
  {
   Dictionary<string, string> scripts = new Dictionary<string, string>();
   string[] scriptsToLoad = new string[] {
    @"OnCheckHtmlElem.js",
@"OnClickHtmlElem.js",
@"OnGetFocusedHtmlElement.js",
@"OnGetHtmlAttribute.js",
@"OnGetHtmlAttributesList.js",
@"OnGetHtmlAttrValuesList.js",
@"OnGetHtmlCollectionById.js",
@"OnGetHtmlElemById.js",
@"OnGetHtmlFromPoint.js",
@"OnGetHtmlIdInfo.js",
@"OnGetHtmlIndex.js",
@"OnGetHtmlParentCustomId.js",
@"OnGetHtmlParentCustomIdDirect.js",
@"OnGetHtmlRectangle.js",
@"OnGetHtmlValue.js",
@"OnGetTextFromScreenRect.js",
@"OnHtmlSelectedItems.js",
@"OnIgnoreNextKeystrokeEvent.js",
@"OnInjectAndRunJs.js",
@"OnIsHtmlElemValid.js",
@"OnNavigationCommand.js",
@"OnSetFocusedHtmlElement.js",
@"OnSetHtmlAttribute.js",
@"OnWriteTextHtmlElem.js",
@"OnGetHtmlTreeFromPoint.js",
@"OnGetHtmlSelector.js",
@"OnExtractDataByPattern.js",
@"OnGetElementTextInfoEx.js",
@"OnFindExtractPattern.js",
@"OnFindExtractRowSelector.js"
   };

   foreach (string s in scriptsToLoad)
   {
    scripts.Add(s, LoadEmbedScript(s));
   }

   scripts.Add("background", this.LoadEmbedScript("background.js"));
   scripts.Add("content", this.LoadEmbedScript("content.js"));
            
   return JsonConvert.SerializeObject(scripts);
  }

  string LoadEmbedScript(string fileName)
  {
   Assembly assembly = Assembly.GetExecutingAssembly();
   // A missing resource yields a null stream, and that throws ArgumentException.
   var fullName = String.Concat("NorraVio.scripts.", fileName);

   using (Stream stream = assembly.GetManifestResourceStream(fullName))
   {
    if (stream == null)
    {
     throw new ArgumentException("fileName");
    }

    using (TextReader tr = new StreamReader(stream))
    {
     return tr.ReadToEnd();
    }
   }
  }

  readonly PluginMessager _pluginMessager;
 }
}
