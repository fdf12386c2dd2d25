namespace LyncAdapter
{
    /// <summary>
    /// The host's message levels, lowest first, in the order of LyncWrapper.MessageType.
    /// </summary>
    public enum enMessageType
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
    }
}
