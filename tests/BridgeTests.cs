using System.Linq;
using LyncAdapter;
using LyncWrapper;
using Xunit;

namespace LyncTests
{
    /// <summary>
    /// Connection, presence and logging, through LyncBridgePrivate as the host uses it.
    /// </summary>
    public class BridgeTests
    {
        /// <summary>
        /// Steps the connection through start, sign-out, sign-in, process stop and restart,
        /// checking for the matching LyncConnected line after each step before the next command is
        /// sent.
        /// </summary>
        [Fact]
        public void ConnectsWhenLyncRunsAndReportsSignOutAndProcessEnd()
        {
            using (Host host = new Host())
            {
                host.Bridge.Initialize();
                // With no lync process started yet, the first line the host gets after Initialize
                // is LyncComException False.
                host.Expect("LyncComException False");
                host.Lync("start");
                host.Expect("LyncConnected True");
                host.Lync("signout");
                host.Expect("LyncConnected False");
                host.Lync("signin");
                host.Expect("LyncConnected True");
                host.Lync("stop");
                host.Expect("LyncConnected False");
                host.Lync("start");
                host.Expect("LyncConnected True");

                // Disposed while it polls for Lync, the watcher ends without touching what
                // Dispose released.
                host.Lync("stop");
                host.Expect("LyncConnected False");
                host.Bridge.Dispose();
                // The 1.5 second sleep keeps the host alive after Dispose, so the watcher that is
                // still polling for Lync runs while the test is still in progress.
                System.Threading.Thread.Sleep(1500);
            }
        }

        [Fact]
        public void PresenceChangedInLyncReachesHost()
        {
            using (Host host = new Host())
            {
                host.Connect();
                host.Lync("presence DoNotDisturb");
                host.Expect("PresenceChanged DoNotDisturb");
                Assert.Equal(Availability.DoNotDisturb, host.Bridge.GetPresence());

                // After a sign-out and sign-in a change still reaches the host once.
                host.Lync("signout");
                host.Expect("LyncConnected False");
                host.Lync("signin");
                host.Expect("LyncConnected True");
                host.Lync("presence Away");
                host.Expect("PresenceChanged Away");
                host.Lync("presence Busy");
                host.Expect("PresenceChanged Busy");
                // Exactly one Away line after the second sign-in shows that the change was
                // reported once, not once for each sign-in.
                Assert.Equal(1, host.Told("PresenceChanged Away"));
            }
        }

        [Fact]
        public void ClearAfterCallPutsBackPresenceAndResetClearsToNone()
        {
            using (Host host = new Host())
            {
                host.Connect();
                host.Lync("presence Away");
                host.Expect("PresenceChanged Away");
                // InCall comes from the host through the bridge, not from Lync. A clear with false
                // then restores Away, the presence that was set in Lync before.
                host.Bridge.SetPresence(Availability.InCall);
                host.Expect("PresenceChanged InCall");
                host.Bridge.ClearAutomatedPresence(Availability.InCall, false);
                host.Expect("PresenceChanged Away");

                // A clear made right after the set runs after it.
                for (int i = 0; i < 5; i++)
                {
                    host.Bridge.SetPresence(Availability.InCall);
                    host.Bridge.ClearAutomatedPresence(Availability.InCall, false);
                    host.Expect("PresenceChanged InCall");
                    host.Expect("PresenceChanged Away");
                }
                Assert.Equal(Availability.Away, host.Bridge.GetPresence());

                host.Bridge.SetPresence(Availability.InCall);
                host.Expect("PresenceChanged InCall");
                // With true, the clear resets presence to None instead of restoring the earlier
                // Away.
                host.Bridge.ClearAutomatedPresence(Availability.InCall, true);
                host.Expect("PresenceChanged None");
            }
        }

        [Fact]
        public void PresenceSetBeforeSignInIsAppliedOnceClientIsFound()
        {
            using (Host host = new Host())
            {
                host.Bridge.Initialize();
                host.Expect("LyncComException False");
                // Presence is set before any lync process runs. Busy is reported only after start.
                host.Bridge.SetPresence(Availability.Busy);
                host.Lync("start");
                host.Expect("PresenceChanged Busy");
            }
        }

        [Fact]
        public void LoggingLevelDecidesWhichMessagesReachHost()
        {
            using (Host host = new Host())
            {
                host.Connect();
                // At Warning level, the Info log line about setting presence must not reach the
                // host within 500 ms, while the presence change itself is still reported.
                host.Bridge.SetLoggingLevel(enMessageType.Warning);
                host.Bridge.SetPresence(Availability.Busy);
                host.Expect("PresenceChanged Busy");
                Assert.False(host.Saw(l => l.StartsWith("Message Info LyncWrapper: Setting Lync client presence[Busy]"), 500));

                // At Trace level, the Trace log line for the same kind of call must arrive within
                // 5 seconds.
                host.Bridge.SetLoggingLevel(enMessageType.Trace);
                host.Bridge.SetPresence(Availability.Away);
                Assert.True(host.Saw(l => l == "Message Trace LyncWrapper: Setting presence to Away", 5000));
            }
        }

        /// <summary>
        /// After a call that began in a meeting, InMeeting comes back while the calendar still
        /// shows the meeting, and the presence from before the meeting once it doesn't.
        /// </summary>
        [Theory]
        [InlineData("Busy", "PresenceChanged InMeeting")]
        [InlineData("Free", "PresenceChanged Away")]
        public void ClearAfterCallInMeetingFollowsCalendar(string calendarAtClear, string expected)
        {
            using (Host host = new Host())
            {
                host.Connect();
                host.Lync("presence Away");
                host.Expect("PresenceChanged Away");
                // The calendar command takes state and subject as key=value pairs separated by a
                // pipe; here the calendar shows a Busy entry with a subject.
                host.Lync("calendar state=Busy|subject=Planning");
                // Busy published with the meeting activity id from LyncPresenceHelper reaches the
                // host as InMeeting, not Busy.
                host.Lync("presence Busy " + LyncPresenceHelper.meetingId());
                host.Expect("PresenceChanged InMeeting");
                host.Bridge.SetPresence(Availability.InCall);
                host.Expect("PresenceChanged InCall");
                // The calendar changes after InCall is set and before the clear, so the clear sees
                // the calendar state given by calendarAtClear and picks the expected presence from
                // it.
                host.Lync("calendar state=" + calendarAtClear + "|subject=");
                host.Bridge.ClearAutomatedPresence(Availability.InCall, false);
                host.Expect(expected);
            }
        }
    }
}
