namespace ServerPlugins
{
    /// <summary>
    /// Thread messages DeputyServer posts to the host's main thread (wParam 1: begin / show, 0: end / hide).
    /// 1280 (WM_USER + 0x100), posted when a record is output, ends the recording.
    /// </summary>
    public enum DeputyMessages : uint
    {
        WM_RECORD_STATUS = 0x0401,
        WM_HIGHLIGHT = 0x0402,
    }
}
