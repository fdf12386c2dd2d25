using System;
using System.Security.Permissions;

namespace LyncWrapper
{
    public class SubMenuShowThread
    {
        private LyncSubMenu m_menu;
        private System.Threading.Thread m_subMenuThread;

        public SubMenuShowThread(LyncSubMenu subMenu)
        {
            // Thread for showing menu from which user can change Presence state.
            m_menu = subMenu;

            if (m_subMenuThread == null)
            {
                m_subMenuThread = new System.Threading.Thread(new System.Threading.ThreadStart(showSubMenu));
                // STA is required because the menu is a Windows Forms window, and those must live
                // on a single-threaded apartment thread.
                m_subMenuThread.SetApartmentState(System.Threading.ApartmentState.STA);
                m_subMenuThread.Start();
                LyncLogger.logMessage("Started submenu thread.", MessageType.MESSAGE_DEBUG);
            }
        }

        [SecurityPermission(SecurityAction.Demand, ControlThread = true)]
        public void stopThread()
        {
            // Stop submenu thread
            try
            {
                if (m_menu != null)
                {
                    // Close the menu on its own thread, then stop the message loop that's handling
                    // that thread. This kills the whole thing
                    LyncSubMenu menu = m_menu;
                    m_menu.BeginInvoke(new Action(() =>
                    {
                        menu.Close();
                        menu.Dispose();
                        System.Windows.Forms.Application.ExitThread();
                    }));
                    // Cleared so a second stopThread call does nothing.
                    m_menu = null;
                    LyncLogger.logMessage("Submenu thread stopped.", MessageType.MESSAGE_DEBUG);
                }
            }
            catch (Exception e)
            {
                LyncLogger.logMessage("Exception caused in stopThread() " + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
            }
        }

        private void showSubMenu()
        {
            // The menu is shown once and then hidden, so its window handle exists before any call
            // reaches it from another thread.
            m_menu.Show();
            m_menu.hideMenu();

            // keeps the thread running: the Windows Forms message loop, which also runs the calls
            // passed on to the menu
            System.Windows.Forms.Application.Run();
        }
    }
}
