namespace Updater
{
    /// <summary>
    /// One dictionary entry of the updater settings (e.g. ignored files / directories).
    /// </summary>
    public class Setting
    {
        public string DictType { get; set; }

        public string ParentKey { get; set; }

        public string Value { get; set; }
    }
}
