/*
 * Returns the Id of a running process named "lync", or -1 when none exists. If the lookup throws,
 * the error is written to the console with a timestamp and -1 is returned.
 */
using System;
 using System.Diagnostics;
using System.Globalization;

namespace LyncWrapper
{
    public static class LyncProcessHelper
    {
        private const string _lyncps = @"lync";

        public static long getLyncPidIfRunning()
        {
          
            long lyncpid = -1;
            try
            {
                Process[] lync = Process.GetProcessesByName(_lyncps);
                if (lync.Length > 0)
                {
                    // With several matches, the first element of the returned array is used.
                    lyncpid = lync[0].Id;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to log line {0} {1}", DateTime.Now.ToString("hh:mm:ss.FFF", CultureInfo.CurrentCulture), "Failed to check processes ex: " + ex.Message);
            }
            return lyncpid;
        }
    }
}
