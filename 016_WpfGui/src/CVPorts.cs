namespace WpfGui
{
    /// <summary>Where the overlay is: waiting for a pick, or with a picked region locked.</summary>
    public enum CV_STATUS
    {
        CV_WAITING,
        CV_LOCK_SELECTING
    }

    public static class CVPorts
    {
        public static CV_STATUS Status = CV_STATUS.CV_WAITING;
    }
}
