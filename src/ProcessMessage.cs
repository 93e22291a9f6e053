namespace SWModules
{
    /// <summary>
    /// Called with each queued message by the loop that empties the MessageQueue.
    /// </summary>
    public delegate void ProcessMessage(QRecord qRecord);
}
