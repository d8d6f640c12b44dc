using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>A record asked for through /Explorer: its result carries the request's ReqId and Method.</summary>
    public class NodeRecordMessage : RecordMessage
    {
        public NodeRecordMessage(JToken reqId, int command, string captureSavePath)
            : base(command, 0, captureSavePath)
        {
            result["ReqId"] = reqId;
            result["Method"] = ((RecordCommands)command).ToString();
        }
    }
}
