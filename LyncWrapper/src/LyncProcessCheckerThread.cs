/*
 * Polls every two seconds until KillSwitch is set. When no lync process is found, the checker sets
 * the switch itself and reports a crash to the proxy asynchronously. Start blocks its caller until
 * then.
 */
using System.Threading;

namespace LyncWrapper
{
    public class LyncProcessCheckerThread
    {
        public bool KillSwitch { get { return killSwitch; }set { killSwitch= value; } }

        public LyncProcessCheckerThread(LyncProxy proxy)
        {
            proxy_ = proxy;
        }

        public void Start()
        {
           
            while (!killSwitch)
            {
                if (LyncProcessHelper.getLyncPidIfRunning() < 0)
                {
                    killSwitch = true;
                    // BeginInvoke runs processCrashed(true) on another thread, so this loop ends
                    // without waiting on the proxy.
                    new processDeliversDelegate(proxy_.processCrashed).BeginInvoke(true, null, null);
                    break;
                }
                System.Threading.Thread.Sleep(PROCESS_CRASH_CHECK_INTERVAL);
            }
        }
        // milliseconds
        const int PROCESS_CRASH_CHECK_INTERVAL = 2000;

        private LyncProxy proxy_;

        bool killSwitch = false;
    }

    
}
