using System;
using Globals;
using LyncAdapter;
using LyncWrapper;
using Stubs;

namespace Example
{
    /// <summary>
    /// Does the host's part: hands LyncBridgePrivate a listener that prints what it is told, and
    /// makes one bridge call a line read from standard input. Lines starting with "lync " are
    /// what the Lync user does, handed to the Lync stand-in.
    /// </summary>
    public class Program : LyncAdapter.LyncListener
    {
        public void LyncConnected(bool connected)
        {
            Console.WriteLine("LyncConnected " + connected);
        }

        public void PresenceChanged(Availability presenceState)
        {
            Console.WriteLine("PresenceChanged " + presenceState);
        }

        public void ContactFound(MParticipant participant)
        {
            Console.WriteLine("ContactFound " + participant.Number + "|" + participant.FirstName + "|" + participant.LastName + "|" + participant.DisplayName);
        }

        public void Message(string text, enMessageType type)
        {
            Console.WriteLine("Message " + type + " " + text);
        }

        public void LyncComException(bool exception)
        {
            Console.WriteLine("LyncComException " + exception);
        }

        public static unsafe void Main()
        {
            // As the product's setup does, the product's item is added to Lync's contact menus.
            LyncUser.RegisterCustomMenuItem(ApplicationGlobals.getProductName());
            LyncAdapter.LyncListener listener = new Program();
            LyncBridgePrivate bridge = new LyncBridgePrivate();
            bridge.SetListener(&listener);
            string line;
            // ReadLine gives null at end of input, so piped input ends the loop as "quit" does;
            // "quit" is compared after trimming, so " quit " ends it too.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    // An unknown command, a bad argument or an exception from the bridge lands in
                    // the catch below, so one bad line does not end the session.
                    run(bridge, line.Trim());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error " + e.Message);
                }
            }
            // Environment.Exit ends the process even while foreground threads are still running,
            // which returning from Main would not.
            Environment.Exit(0);
        }

        private static unsafe void run(LyncBridgePrivate bridge, string line)
        {
            // Empty entries are dropped, so "SetPresence   Busy" gives two words, and a blank line
            // gives none and is skipped.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            switch (words[0])
            {
                case "lync":
                    // The line was trimmed and words[0] is "lync", so Substring(4) is all that
                    // follows it: "lync menu list Ann" passes " menu list Ann", whose leading
                    // space LyncUser.Run trims.
                    LyncUser.Run(line.Substring(4));
                    break;
                case "Initialize":
                    bridge.Initialize();
                    break;
                case "UnInitialize":
                    bridge.UnInitialize();
                    break;
                case "Dispose":
                    bridge.Dispose();
                    break;
                case "SetPresence":
                    bridge.SetPresence(parse<Availability>(words, 1));
                    break;
                case "GetPresence":
                    Console.WriteLine("Presence " + bridge.GetPresence());
                    break;
                case "ClearAutomatedPresence":
                    // Needs an Availability and then true or false; a missing third word throws
                    // IndexOutOfRangeException, which Main reports like any other error.
                    bridge.ClearAutomatedPresence(parse<Availability>(words, 1), bool.Parse(words[2]));
                    break;
                case "SetLoggingLevel":
                    bridge.SetLoggingLevel(parse<enMessageType>(words, 1));
                    break;
                case "InitializeTranslatedStrings":
                    std.map map = new std.map();
                    // The text after the command is split on "|" and each pair at its first "="
                    // only, so "A=x | B=y=z" maps A to x and B to y=z; a pair without "=" throws
                    // IndexOutOfRangeException.
                    foreach (string pair in line.Substring(words[0].Length).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] keyValue = pair.Split(new[] { '=' }, 2);
                        map[keyValue[0].Trim()] = keyValue[1].Trim();
                    }
                    bridge.InitializeTranslatedStrings(&map);
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + words[0]);
            }
        }

        private static T parse<T>(string[] words, int index) where T : struct
        {
            T value;
            // This Enum.TryParse is case-sensitive and also accepts numbers, so IsDefined refuses
            // a number no member has: "3500" gives Availability.Free, "42" throws, as does a
            // missing word.
            if (index >= words.Length || !Enum.TryParse(words[index], out value) || !Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentException("Expected a " + typeof(T).Name);
            }
            return value;
        }
    }
}
