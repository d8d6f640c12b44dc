namespace ServerPlugins
{
    /// <summary>
    /// What the recorder is pointing at; a loaded plug-in module i is RecordStatusPluginBegin + i.
    /// </summary>
    public enum RecordStatus
    {
        RecordStatusStop,
        RecordStatusDesktop,
        RecordStatusDesktopUIA,
        RecordStatusBrowserIE,
        RecordStatusPluginBegin,
    }
}
