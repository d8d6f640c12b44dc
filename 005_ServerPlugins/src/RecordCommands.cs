namespace ServerPlugins
{
    /// <summary>
    /// The "Method" of a /Explorer or /Recorder request: the Node* calls, or a record command whose
    /// number RecordObject.BuildClickRecord and DeputyServer test (a number is taken as well).
    /// </summary>
    public enum RecordCommands
    {
        Record = 0x0001,            // click, right click and key, one after another
        RecordWindow = 0x0100,
        RecordWindowClick = 0x0200,
        RecordElement = 0x0300,
        RecordText = 0x0500,
        RecordRegion = 0x0600,
        RecordScreenRegion = 0x0601,
        RecordImage = 0x0700,
        NodeGetAncestors = 0x1001,
        NodeGetChildren,
        NodeGetAttributeMap,
        NodeGetSelector,
        NodeRebuildSelector,
        NodeFromSelector,
        NodeHighLight,
        NodeValidateSelector,
    }
}
