/*
 * Converts a Lync contact availability plus its activity string into the program's own
 * Availability value. The activity is checked first: "on-the-phone" yields InCall and
 * "in-a-meeting" yields InMeeting, whatever the availability is. After that the switch maps values
 * one to one. Away with the activity "Away" is the one exception, becoming AutomaticAway. phoneId
 * and meetingId return the same constants, so callers can compare against the strings this method
 * matches.
 */
namespace LyncWrapper
{
    using Microsoft.Lync.Model;

    public static class LyncPresenceHelper
    {

        private const string _onphone_id = "on-the-phone";
        private const string _inmeeting_id = "in-a-meeting";
        private const string _automatic_away_id = @"Away";


        public static string phoneId()
        {
            return _onphone_id;
        }

        public static string meetingId()
        {
            return _inmeeting_id;
        }


        public static Availability convertToAvailability(ContactAvailability cAvailability, string activity)
        {
            // The string == comparison is exact and case-sensitive. Example: (Busy,
            // "on-the-phone") returns InCall, but "On-The-Phone" falls through to the switch.
            if(activity == _onphone_id)
            {
                return Availability.InCall;
            }
            if(activity == _inmeeting_id)
            {
                return Availability.InMeeting;
            }
            switch (cAvailability)
            {
                case ContactAvailability.TemporarilyAway:
                    return Availability.TemporarilyAway;
               
                case ContactAvailability.Busy:
                    return Availability.Busy;
               
                case ContactAvailability.DoNotDisturb:
                    return Availability.DoNotDisturb;
               
                case ContactAvailability.BusyIdle:
                   return Availability.BusyIdle;
               
                case ContactAvailability.Away:
                    //Bug 27678 - [222.720 CLN] Agent status remains as "Busy" when the Lync status becomes "Away-Invisible" after the The network connection of the agent's PC disconnects.
                    // even away state is used to represent as automatic away
                    if (activity == _automatic_away_id)
                    {
                        return Availability.AutomaticAway;
                    }
                    return Availability.Away;
               
                case ContactAvailability.Free:
                    return Availability.Free;

                case ContactAvailability.FreeIdle:
                    return Availability.FreeIdle;

                case ContactAvailability.Offline:
                    return Availability.Offline;
               
                case ContactAvailability.None:
                    return Availability.None;
               
                case ContactAvailability.Invalid:
                    return Availability.Invalid;

                // Any availability not listed maps to None, the same as ContactAvailability.None.
                default:
                    return Availability.None;
            }
           
        }
    }
}
