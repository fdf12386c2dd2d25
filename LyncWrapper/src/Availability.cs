namespace LyncWrapper
{
    /// <summary>
    /// Presence states exchanged with the host. LyncProxy publishes (int)presenceState to Lync as
    /// its availability, so the states Lync has carry Lync's availability numbers; the states of
    /// our own carry numbers that no Lync state uses.
    /// </summary>
    public enum Availability
    {
        Invalid = -1,
        None = 0,
        Free = 3500,
        FreeIdle = 5000,
        Busy = 6500,
        BusyIdle = 7500,
        DoNotDisturb = 9500,
        TemporarilyAway = 12500,
        Away = 15500,
        Offline = 18500,
        AutomaticAway = 20000,
        InCall = 20001,
        InMeeting = 20002,
    }
}
