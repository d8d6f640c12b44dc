namespace Updater
{
    /// <summary>
    /// 消息类型
    /// </summary>
    public enum MsgType
    {
        Info,
        Error
    }
}
