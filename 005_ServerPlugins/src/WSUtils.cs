using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace ServerPlugins
{
    /// <summary>
    /// /Utils: the data-scrap helpers of PluginManager ("FindExtractPattern" with Sample1/Sample2,
    /// "GetTableInfo" with Table, "ExtractDataByPattern" with Root/ExtractTable/Columns) and the
    /// highlight rectangle of DeputyServer at a point ("HighLightRect" with X/Y), each answered with
    /// its ReqId and Method.
    /// </summary>
    public class WSUtils : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            JObject result;
            try
            {
                JObject message = JObject.Parse(e.Data);
                string method = (string)message["Method"];
                RecordMessage msg = new RecordMessage(0, 0, null);
                msg.result["Status"] = 1;
                switch (method)
                {
                    case "FindExtractPattern":
                        PluginManager.OnFindExtractPattern(ref msg, (JObject)message["Sample1"], (JObject)message["Sample2"]);
                        break;
                    case "GetTableInfo":
                        PluginManager.OnGetTableInfo(ref msg, (JObject)message["Table"]);
                        break;
                    case "ExtractDataByPattern":
                        PluginManager.OnExtractDataByPattern(ref msg, (JObject)message["Root"], (int)message["ExtractTable"], (JArray)message["Columns"]);
                        break;
                    case "HighLightRect":
                        int[] rect = HighLightRect((int)message["X"], (int)message["Y"]);
                        msg.result["Rect"] = new JObject { ["x"] = rect[0], ["y"] = rect[1], ["width"] = rect[2], ["height"] = rect[3] };
                        msg.result["Status"] = 0;
                        break;
                }
                result = msg.result;
                result["ReqId"] = message["ReqId"] ?? 0;
                result["Method"] = method;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result = new JObject { ["ReqId"] = UInt16.MaxValue, ["Method"] = "unknow", ["Status"] = 1 };
            }
            Send(JsonConvert.SerializeObject(result));
        }

        /// <summary>The highlight rectangle at a point (left, top, width, height), asked as the recording status says.</summary>
        public static int[] HighLightRect(int x, int y)
        {
            int left = 0, top = 0, width = 0, height = 0;
            DeputyServer deputy = DeputyServer.Instance;
            if (deputy.RecordStatus == RecordStatus.RecordStatusBrowserIE)
                deputy.GetIEHighLightRect(x, y, ref left, ref top, ref width, ref height);
            else if (deputy.RecordStatus == RecordStatus.RecordStatusDesktopUIA)
                deputy.GetDesktopUIAHighLightRect(x, y, ref left, ref top, ref width, ref height);
            else if (deputy.RecordStatus >= RecordStatus.RecordStatusPluginBegin)
                deputy.GetPluginHighLightRect(x, y, ref left, ref top, ref width, ref height);
            else
                deputy.GetDesktopHighLightRect(x, y, ref left, ref top, ref width, ref height);
            return new[] { left, top, width, height };
        }
    }
}
