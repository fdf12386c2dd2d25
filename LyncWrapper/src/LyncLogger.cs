namespace LyncWrapper
{
    using System;

    /// <summary>
    /// Log messages (scenarios covered)
    /// * To know actions on the contacts (subscribe or unsubscribe contact service, events on the contacts)
    /// * State the corner cases like calling contact Subscribe with same contact twice
    /// * Crash  
    /// * Difficult to find flow of execution
    /// * If message is in the errors category then Stack trace is printed to enable tracing of the crash or difficult to reproduce issues
    /// </summary>
    public class LyncLogger
    {
        public static void initialize(LyncListener lyncListener)
        {
            _lyncListener = lyncListener;
        }

        public static void unInitialize()
        {
            _lyncListener = null;
        }

        /// <summary>
        /// This function logs a message at the given logging level. Messages below the 
        /// set logging level are ignored
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        public static void logMessage(string message, MessageType type)
        {
            // This relies on MessageType being ordered by severity; a message is kept only if its
            // level is at or above the current level.
            if (_lyncLoggingLevel <= type)
            {
                if (type == MessageType.MESSAGE_FATAL)
                {
                    // The stack is captured here on the caller's thread, because the asynchronous
                    // write below runs elsewhere.
                    message += getStackTrace();
                }
                // Delegate BeginInvoke runs on the thread pool, so the order of messages is not
                // guaranteed and EndInvoke is never called.
                new LoggingInvokeHandle(logMessageImpl).BeginInvoke(new MLoggingEvent(type, message), null, null);
            }
        }

        private delegate void LoggingInvokeHandle(MLoggingEvent levent);

        /// <summary>
        /// Returns current stack trace
        /// </summary>
        /// <returns></returns>
        private static string getStackTrace()
        {
            System.Diagnostics.StackTrace stack = new System.Diagnostics.StackTrace(true);
            return "\nStack Trace: " + stack.ToString();
        }

        /// <summary>
        /// This function sets the logging level
        /// </summary>
        /// <param name="level"></param>
        public static void LoggingLevelSet(MessageType level)
        {
            _lyncLoggingLevel = level;
        }

        /// <summary>
        /// get logging level
        /// </summary>
        /// <returns></returns>
        public static MessageType getLoggingLevel()
        {
            return _lyncLoggingLevel;
        }

        private static LyncListener _lyncListener = null;
        /// <summary>
        /// With no level set, this stays at the default value of MessageType.
        /// </summary>
        private static MessageType _lyncLoggingLevel;

        /// <summary>
        /// This function logs a message at the given logging level. 
        /// </summary>
        /// <param name="ev"></param>
        private static void logMessageImpl(MLoggingEvent ev)
        {
            // Messages sent after unInitialize, or queued before it, are dropped quietly when no
            // listener is set.
            if (_lyncListener != null)
                _lyncListener.Message("LyncWrapper", ev.Line, ev.Level);
        }

    }
    /// <summary>
    /// Custom logging events
    /// </summary>
    public class MLoggingEvent
    {
        public MLoggingEvent(MessageType level, String line)
        {
            Level = level;
            Line = line;
        }
        public MessageType Level { get; set; }
        public String Line { get; set; }
    }
}
