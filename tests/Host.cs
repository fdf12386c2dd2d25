using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Globals;
using LyncAdapter;
using LyncWrapper;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyncTests
{
    /// <summary>
    /// Does the host's part as the example does: a LyncBridgePrivate with a listener that records
    /// what it is told, one line a callback. Lines starting with "lync " go to the Lync stand-in.
    /// </summary>
    public unsafe class Host : LyncAdapter.LyncListener, IDisposable
    {
        // The bridge keeps a pointer to the listener, so it is kept where it stays put.
        private static LyncAdapter.LyncListener s_Listener;

        private readonly List<string> m_Told = new List<string>();
        private int m_Cursor;

        public readonly LyncBridgePrivate Bridge = new LyncBridgePrivate();

        static Host()
        {
            LyncUser.RegisterCustomMenuItem(ApplicationGlobals.getProductName());
        }

        public Host()
        {
            s_Listener = this;
            fixed (LyncAdapter.LyncListener* listener = &s_Listener)
            {
                Bridge.SetListener(listener);
            }
        }

        public void Dispose()
        {
            Bridge.Dispose();
            Bridge.SetListener(null);
            try
            {
                LyncUser.Run("stop");
            }
            catch (InvalidOperationException)
            {
                // Lync was not running.
            }
        }

        public void LyncConnected(bool connected)
        {
            tell("LyncConnected " + connected);
        }

        public void PresenceChanged(Availability presenceState)
        {
            tell("PresenceChanged " + presenceState);
        }

        public void ContactFound(MParticipant participant)
        {
            tell("ContactFound " + participant.Number + "|" + participant.FirstName + "|" + participant.LastName + "|" + participant.DisplayName);
        }

        public void Message(string text, enMessageType type)
        {
            tell("Message " + type + " " + text);
        }

        public void LyncComException(bool exception)
        {
            tell("LyncComException " + exception);
        }

        private void tell(string line)
        {
            lock (m_Told)
            {
                m_Told.Add(line);
                Monitor.PulseAll(m_Told);
            }
        }

        public void Lync(string command)
        {
            LyncUser.Run(command);
        }

        /// <summary>
        /// Starts Lync, initializes the bridge and waits until the contact cache is loaded.
        /// </summary>
        public void Connect()
        {
            Lync("start");
            Bridge.Initialize();
            Expect("LyncConnected True");
            Assert.True(Saw(l => l.Contains("Total number of contacts in the container"), 10000));
        }

        /// <summary>
        /// Waits for the line after the one expected last, and fails when it doesn't come.
        /// </summary>
        public void Expect(string line, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            lock (m_Told)
            {
                while (true)
                {
                    int index = m_Told.IndexOf(line, m_Cursor);
                    if (index >= 0)
                    {
                        m_Cursor = index + 1;
                        return;
                    }
                    TimeSpan left = end - DateTime.Now;
                    Assert.True(left > TimeSpan.Zero, "Expected \"" + line + "\"; told:\n" + string.Join("\n", m_Told));
                    Monitor.Wait(m_Told, left);
                }
            }
        }

        /// <summary>
        /// How many of the lines told so far are the line given.
        /// </summary>
        public int Told(string line)
        {
            lock (m_Told)
            {
                return m_Told.Count(l => l == line);
            }
        }

        /// <summary>
        /// Whether any line told so far, or within the time given, matches.
        /// </summary>
        public bool Saw(Func<string, bool> match, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            lock (m_Told)
            {
                while (!m_Told.Any(match))
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(m_Told, left);
                }
                return true;
            }
        }

        /// <summary>
        /// Whether the condition holds within the time given, asked every 50 ms.
        /// </summary>
        private static bool within(int milliseconds, Func<bool> condition)
        {
            for (int i = 0; i < milliseconds / 50; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// The submenu window, once its thread has shown it for the first time.
        /// </summary>
        public static Form SubMenu()
        {
            Form menu = null;
            if (!within(10000, () => (menu = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is LyncSubMenu && f.IsHandleCreated)) != null))
            {
                throw new TimeoutException("The submenu was not created.");
            }
            return menu;
        }

        /// <summary>
        /// The lines the submenu shows once it shows the line given, or an empty list when it
        /// doesn't within the time given.
        /// </summary>
        public static List<string> SubMenuLines(string line, int milliseconds)
        {
            Form menu = SubMenu();
            List<string> lines = new List<string>();
            Func<List<string>> shown = () => menu.Visible ? menu.Controls[0].Controls.Cast<Control>().Select(c => c.Text).ToList() : new List<string>();
            return within(milliseconds, () => (lines = (List<string>)menu.Invoke(shown)).Contains(line)) ? lines : new List<string>();
        }

        public static bool SubMenuHides()
        {
            Form menu = SubMenu();
            return within(10000, () => !(bool)menu.Invoke(new Func<bool>(() => menu.Visible)));
        }

        public static void ClickSubMenuLine(string line)
        {
            Form menu = SubMenu();
            menu.Invoke(new Action(() => ((Button)menu.Controls[0].Controls.Cast<Control>().First(c => c.Text == line)).PerformClick()));
        }
    }
}
