namespace BalCA
{
    /// <summary>
    /// Log message priority: a lower value is a higher priority.
    /// </summary>
    public enum LogMessageType
    {
        Error,
        Warning,
        Notice,
        Message
    }
}
