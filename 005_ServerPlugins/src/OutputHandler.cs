namespace ServerPlugins
{
    /// <summary>Sends a record's result to the client that asked for it; false when it could not.</summary>
    public delegate bool OutputHandler(string s);
}
