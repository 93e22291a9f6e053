namespace SWModules
{
    /// <summary>
    /// Kind of a queued record, which MessageQueue.Enqueue copies along.
    /// </summary>
    public enum QRecordType
    {
        QR_BTCONSOLE,
        Optode
    }
}
