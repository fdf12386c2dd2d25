namespace LyncWrapper
{
    public class MeetingHelper
    {
        // the presence state on Lync before the meeting
        public Availability LyncSide { get; set; }

         // the presence state on the other client before the meeting
        public Availability BtbcSide { get; set; }

        // the presence state on Lync side before the meeting, it is a copy.
        public Availability LyncBeforeMeeting { get; set; }

        // the presence state on Lync before the first call, it is a copy.
        public Availability LyncBeforeCall { get; set; }

        // Whether the agent probably has the meeting
        public bool ProbablyHasMeeting { get; set; }

        // Whether the agent definitely has the meeting
        public bool DefinitelyHasMeeting { get; set; }

        // the direction of presence change
        public PresenceChangeDirection Direction{get;set;}

        /// <summary>
        /// Everything starts as Invalid or false until real presence is recorded.
        /// </summary>
        public MeetingHelper()
        {
            LyncSide = Availability.Invalid;
            LyncBeforeMeeting = Availability.Invalid;
            LyncBeforeCall = Availability.Invalid;
            BtbcSide = Availability.Invalid;
            ProbablyHasMeeting = false;
            DefinitelyHasMeeting = false;
            Direction = PresenceChangeDirection.Invalid;
        }
    }
}
