using System;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// /Recorder: {"Command": n, "Config": bits, "Cap": 1, "CapSavePath": path} starts a recording on
    /// the host's main thread; the record (or the exit record) comes back as the reply.
    /// </summary>
    class WSRecorder : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                JObject message = JObject.Parse(e.Data);
                string img_path = null;
                if (message["Cap"] != null)
                {
                    img_path = (string)message["CapSavePath"] ?? @"temp\0.png";
                }
                if (DeputyServer.Instance.RecordStatus != RecordStatus.RecordStatusStop)
                {
                    throw new Exception("Deputy busy!");
                }
                RecordMessage record = new RecordMessage((int)message["Command"], (int?)message["Config"] ?? 0, img_path);
                DeputyServer.Instance.AppendRecord(record, true);
                DeputyServer.Instance.AppendOutputHandler(Output);
                DeputyServer.Instance.PostMessage((uint)DeputyMessages.WM_RECORD_STATUS, 1, 0);
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new JObject { ["Status"] = 1, ["ErrorString"] = ex.Message }));
            }
        }

        private bool Output(string s)
        {
            try
            {
                Send(s);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
