namespace LyncWrapper
{
    /// <summary>
    /// Direction of the Presence change. Used when confirming that Presence has changed
    /// </summary>
    public enum PresenceChangeDirection
    {
        /// <summary>
        /// Negative so it cannot be mistaken for any of the real directions.
        /// </summary>
        Invalid = -1,
        // Notification came from Lync
        FromLync = 1,
        // Notification caused by BtoBUIC changing it to lync (setPresence)
        FromBtbc = 2,
        // Notification came because presence was cleared.  To clear need to set presence back to null
        FromClearing = 3,
    }

    /// <summary>
    /// The flag says whether the delivering side has crashed.
    /// </summary>
    public delegate void processDeliversDelegate(bool crash);
}
