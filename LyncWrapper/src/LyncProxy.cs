/*
 * Connects a host application, reached through a LyncListener, to a running Lync client through
 * the Lync client SDK. Initialize starts a watcher thread that checks every second for a Lync
 * process, attaches to the client and its events, then blocks on _mainSignal while signed in. Host
 * presence requests and Lync presence changes run one after another on one task chain and share
 * the MeetingHelper record of both sides' presences and of what to restore after a call or
 * meeting. Initialize must run before the other members, and UnInitialize before Dispose, whose
 * join waits for the watcher loop that only UnInitialize ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Microsoft.Lync.Model;

namespace LyncWrapper
{
    /// <summary>
    /// One instance owns a watcher thread, a process checker thread and a contact container, while
    /// the sub menu handler is static and shared with every other instance; most state is written
    /// from the watcher, the SDK's event threads and pool threads without locks, except the
    /// presence queue and the sub menu handler.
    /// </summary>
    public class LyncProxy : IDisposable
    {
        #region private types
        // Delegates
        private delegate void PresenceStateHandle(Availability presenceState);
        /// <summary>
        /// These delegate types exist so that callbacks can be started with BeginInvoke, which runs
        /// them on a thread-pool thread and lets the watcher thread or the SDK event thread that
        /// started them carry on without waiting.
        /// </summary>
        private delegate void ContactSearchInvokeHandle(MParticipant participant);
        private delegate void ClientFoundInvokeHandle();
        private delegate void LyncConnectedHandle(bool connected);
        private delegate void LyncComExceptionHandle(bool exception);
        #endregion

        #region private constants

        /// <summary>
        /// Interval for our worker thread to sleep
        /// </summary>
        private const int THREAD_SLEEP_INTERVAL = 1000;
        #endregion

        #region public attributes
        #region public attribute accessors
        /// <summary>
        /// Listener object which to communicate upper-level
        /// </summary>
        public LyncListener m_LyncListener { get; set; }
        /// <summary>
        /// Kept so the strings can be handed to the sub menu handler; InitializeTranslatedStrings
        /// forwards them at once only when the shared handler already exists at the time of the
        /// call.
        /// </summary>
        public Dictionary<string, string> m_TranslatedStrings;

        /// <summary>
        /// Lync client instance in use
        /// </summary>
        public LyncClient _lyncClient { get; set; }
        #endregion
        #endregion

        #region private attributes
        #region private attribute accessors
        /// <summary>
        /// Mutual exclusion structure for watcher thread
        /// </summary>
        private AutoResetEvent _mainSignal;

        /// <summary>
        /// Boolean flag informing if watch thread is running or not
        /// </summary>
        private bool _isLyncWatchThreadRunning;

        /// <summary>
        /// Boolean flag informing if the object is being disposed or not
        /// </summary>
        private bool _isDisposing;

        /// <summary>
        /// Created and started in Initialize and joined in Dispose; it runs lyncWatchProcess until
        /// _isDisposing is true.
        /// </summary>
        private Thread _watchLyncThread;

        /// <summary>
        /// A new checker and its thread are created by clientFound each time a client is attached;
        /// clientDied only sets the checker's KillSwitch and does not join the thread.
        /// </summary>
        private LyncProcessCheckerThread _pobs;
        private Thread _processWorker;

        /// <summary>
        /// Shared presence bookkeeping read and written by setPresence, clearPresence,
        /// detectMeeting and the contact information handler: the last presence seen on each side,
        /// the presences saved before a call and before a meeting, the two meeting flags and the
        /// direction of the last change.
        /// </summary>
        private MeetingHelper _ongoingMeeting;
        /// <summary>
        /// The last connection value given to the listener; it is written only in
        /// indicateLyncClientConnected and only while a listener is set, and every "disconnected"
        /// report elsewhere is sent only when this is true, so a lost connection is reported once
        /// per connect.
        /// </summary>
        private bool _lyncApiConnectionState;
        /// <summary>
        /// A presence asked for while the client was not signed in; clientFound replays it through
        /// enforceDuringLoginPresence, which then sets it back to Availability.None.
        /// </summary>
        private Availability _duringLoginPresence;
        /// <summary>
        /// Static, so one handler is shared by all proxies in the process; it is created lazily in
        /// indicateLyncClientConnected under _subMenuHandlerLock and stopped in UnInitialize.
        /// </summary>
        private static SubMenuHandler _subMenuHandler;
        private static readonly object _subMenuHandlerLock = new object();
        /// <summary>
        /// The presence work queued last; what is queued next runs after it.
        /// </summary>
        private Task _presenceQueue = Task.FromResult(0);
        /// <summary>
        /// Guards the read and the reassignment of _presenceQueue together, so two callers cannot
        /// both chain onto the same predecessor and then run side by side.
        /// </summary>
        private readonly object _presenceQueueLock = new object();
        /// <summary>
        /// The four version parts are only joined into the log line written by Initialize.
        /// </summary>
        private const int  _major = 22;
        private const int  _minor = 1;
        private const int  _build = 0;
        private const int  _experimental = 0;
        /// <summary>
        /// Filled from the client's ContactManager when a connection is reported while signed in,
        /// and uninitialized on a reported disconnect and in UnInitialize.
        /// </summary>
        private LyncContactContainer _contactContainer;
        #endregion
        #endregion


        /// <summary>
        /// Public default constructor
        /// </summary>
        public LyncProxy()
        {
            // Default init
            _ongoingMeeting = new MeetingHelper();
            // The event, the watcher thread and the logger's listener are set up only in
            // Initialize, so the constructor leaves the instance unable to watch Lync until
            // Initialize is called.
            _contactContainer = new LyncContactContainer();
            // Logging starts at MESSAGE_INFO until LoggingLevelSet is called.
            LyncLogger.LoggingLevelSet(MessageType.MESSAGE_INFO);
        }

        /// <summary>
        /// C# Dispose pattern implementation
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The join returns only after the watcher loop has seen _isDisposing set by
            // UnInitialize, and _watchLyncThread exists only after Initialize, so Dispose depends
            // on both having run first.
            if (disposing)
            {
                // The watcher uses the event until it stops, so it is disposed only after that.
                _watchLyncThread.Join();
                // Dispose AutoResetEvent
                _mainSignal.Dispose();
            }
        }
        /// <summary>
        /// Public entry of the dispose pattern; with no finalizer declared here, SuppressFinalize
        /// only skips any finalizer a derived type may add.
        /// </summary>
        public void Dispose()
        {
            // Call Dispose true
            Dispose(true);
            // GC should not bother us to clean us up.
            GC.SuppressFinalize(this);
        }

        #region public methods
        /// <summary>
        /// Initializing lyncproxy for invokation
        /// </summary>
        public void Initialize()
        {
            // Initialize event wait 
            _mainSignal = new AutoResetEvent(false);

            // Initialize Logger
            LyncLogger.initialize(m_LyncListener);
            // Logged so the id can be compared with the watcher thread id logged when that thread
            // starts.
            LyncLogger.logMessage("Main thread: " + Thread.CurrentThread.ManagedThreadId, MessageType.MESSAGE_TRACE);
            // Lauching lync watcher
              _watchLyncThread = new Thread(lyncWatchProcess);
              // The watcher begins its first check at once on its own thread, so Initialize
              // returns without waiting for Lync to be found.
              _watchLyncThread.Start();
            // A new instance already has false here; the reset matters when Initialize follows an
            // earlier UnInitialize.
            _isDisposing = false;
            LyncLogger.logMessage("LyncWrapper Version: " + _major + "." + _minor + "." + _build+ "." + _experimental + " initialized", MessageType.MESSAGE_INFO);
        }

        /// <summary>
        /// Setting the menu option strings given to us
        /// </summary>
        /// <param name="translatedStrings">Translated strings for the sub menu</param>
        public void InitializeTranslatedStrings(Dictionary<string, string> translatedStrings)
        {
            // Stored on the instance so the strings remain available here even when no sub menu
            // handler exists yet.
            m_TranslatedStrings = translatedStrings;
            if (_subMenuHandler != null)
                _subMenuHandler.setTranslatedStrings(this.m_TranslatedStrings);
            // Logged whether or not a handler received the strings.
            LyncLogger.logMessage("Initializing translated strings for sub menu ", MessageType.MESSAGE_DEBUG);
        }

        /// <summary>
        /// Cleaning up everything for clean closing
        /// </summary>
        public void UnInitialize()
        {
            // Runs first so the shared sub menu handler is told there is no Lync process and the
            // process checker is told to stop before the watcher is released.
            clientDied();
            // The flag must be set before the event: a watcher woken by Set checks _isDisposing at
            // the loop's end, and seeing false it would go round and wait again.
            _isDisposing = true;

            // Invoke the event last to close down thread we invoke from and break its monitoring loop
            _mainSignal.Set();
            // The container and the handler are stopped right after the watcher is released,
            // without waiting for it to finish its clean-up.
            LyncLogger.logMessage("Uninitialize sub menu", MessageType.MESSAGE_INFO);
            // Uninitialize container
            _contactContainer.uninitialize();
            if (_subMenuHandler != null)
                _subMenuHandler.stopSubmenuHandler();

            LyncLogger.logMessage("UnInitialized", MessageType.MESSAGE_DEBUG);
            // After the logger is shut down and the listener cleared, the listener null checks in
            // the indicate methods turn any later callbacks into no-ops.
            LyncLogger.unInitialize();
            // The watcher also clears the listener when it leaves its loop; clearing it here stops
            // further reports even before the watcher gets there.
            m_LyncListener = null;
        }

        /// <summary>
        /// Setting new presence value for Lync client to count on
        /// </summary>
        /// <param name="newPresenceState">One of cwappi/presence/Availability.as constants</param>
        public void PresenceSet(Availability newPresenceState)
        {
            // Logged on the caller's thread, before the request joins the queue.
            LyncLogger.logMessage("Setting presence to " + newPresenceState, MessageType.MESSAGE_TRACE);

            // Setting runs on a pool thread, after the requests made before it, and the caller never
            // waits; failures are only logged inside setPresence.
            PresenceStateHandle handle = new PresenceStateHandle(setPresence);
            // Example: PresenceSet(InCall) followed by PresenceClear(x, false) runs the clear only
            // after the set has saved LyncBeforeCall, so the clear finds the presence to go back
            // to.
            queueInOrder(handle, newPresenceState);
        }

        /// <summary>
        /// Clearing our presence from Lync Client
        /// </summary>
        /// <param name="newPresenceState">One of cwappi/presence/Availability.as constants</param>
        /// <param name="reset">True to just pass our Unknown presence value; false to try and guess a value of our own</param>
        public void PresenceClear(Availability newPresenceState, Boolean reset)
        {
            // The trace shows the value the caller passed, before reset replaces it.
            LyncLogger.logMessage("Clearing presence to " + newPresenceState + "; reset: " + reset, MessageType.MESSAGE_TRACE);

            // Availability.None is the marker clearPresence treats as a full reset: it forgets
            // every saved rollback presence and publishes ContactAvailability.None.
            if (reset)
                newPresenceState = Availability.None;

            // Clearing goes through the same queue as setting, so a clear cannot overtake a set
            // that is still pending.
            PresenceStateHandle handle = new PresenceStateHandle(clearPresence);
            queueInOrder(handle, newPresenceState);
        }

        /// <summary>
        /// Runs the handle on a pool thread after all queued before it: set and clear share the
        /// saved rollback presences, and the changes they cause reach the host in the order made.
        /// </summary>
        private void queueInOrder(PresenceStateHandle handle, Availability presenceState)
        {
            // Both host requests and presence changes from Lync arrive here, from the caller's
            // thread and from SDK event threads.
            lock (_presenceQueueLock)
            {
                // ContinueWith without options runs the next handle whether the previous task
                // completed or faulted, so one failing handler does not stop the chain; the lambda
                // keeps its own presenceState for each call.
                _presenceQueue = _presenceQueue.ContinueWith(previous => handle(presenceState));
            }
        }

        /// <summary>
        /// Setting new logging level
        /// </summary>
        /// <param name="level">One of cwappi/logging/LoggingLevel.as constants</param>
        public void LoggingLevelSet(MessageType level)
        {
            // Logged before the level changes, so whether this message appears depends on the old
            // level.
            LyncLogger.logMessage("Setting logging level: " + level, MessageType.MESSAGE_INFO);
            // Nothing else in the proxy changes with the level; the logger applies it to later
            // messages.
            LyncLogger.LoggingLevelSet(level);


        }

        /// <summary>
        /// Creating a participant for a call. A call is made after a successful completion.
        /// </summary>
        /// <param name="number">Number to use in call</param>
        /// <param name="displayName">Name to display in Lync call window</param>
        /// <param name="firstName">First name to add to call parameters, for usage that may or may not use this parameter</param>
        /// <param name="lastName">Last name to add to call parameters, for usage that may or may not use this parameter</param>
        public void createParticipantForCall(string number, string displayName, string firstName, string lastName)
        {
            // The number is logged before the empty check, so a missing number still leaves a
            // trace of the request.
            LyncLogger.logMessage("Starting creation of participant with number: \"" + number + "\"", MessageType.MESSAGE_INFO);

            // A null number and an empty number are both rejected, and no participant or listener
            // call happens for them.
            if(!String.IsNullOrEmpty(number))
            {
                LyncLogger.logMessage("Adding to ParticipantList[" + number + "][" + firstName + "][" + lastName + "][" + displayName + "].", MessageType.MESSAGE_INFO);

                // The participant carries the names as given, including null or empty ones; only
                // the number is checked.
                MParticipant participant = new MParticipant(number, firstName, lastName, displayName);

                ContactSearchInvokeHandle cHandle = new ContactSearchInvokeHandle(contactFound);
                // contactFound runs on a pool thread, so the caller returns before the listener
                // hears of the participant.
                cHandle.BeginInvoke(participant, null, null);
            }
            else
            {
                LyncLogger.logMessage("Cannot place call as there is no phone number", MessageType.MESSAGE_ERROR);
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Started on a pool thread by the watcher each time it attaches to a client: it starts
        /// process watching, replays any presence asked for before the connection, then reports the
        /// connection.
        /// </summary>
        private void clientFound()
        {
            // Creating a new thread for process event monitoring
            try
            {
                // A new checker is made for each attached client, and it is given this proxy.
                _pobs = new LyncProcessCheckerThread(this);
                // The thread runs the checker's Start method; setting KillSwitch in clientDied is
                // how it is told to stop.
                _processWorker = new Thread(_pobs.Start);
                _processWorker.Start();
                LyncLogger.logMessage("Process thread started", MessageType.MESSAGE_TRACE);
            }
            catch (Exception pex)
            {
                // A failure to start process watching is only logged; the presence replay and the
                // connected report below still happen.
                LyncLogger.logMessage("Failed to start thread for process observing ex: " + pex.Message, MessageType.MESSAGE_ERROR);
            }

            // Set presence value if any was expected to be set
            // For some reason, if we try to change presence value right after sign-in
            // Lync overrides it with default available presence, regardless of
            // custom presence information and fact that presence property was set.
            enforceDuringLoginPresence();

            // Indicate lync connection established
            LyncConnectedHandle handle = new LyncConnectedHandle(indicateLyncClientConnected);
            // When the client is not yet signed in, indicateLyncClientConnected only informs the
            // listener; the container and sub menu are set up later, when the SignedIn event
            // reports the connection again.
            handle.BeginInvoke(true, null, null);
        }

        /// <summary>
        /// Called from UnInitialize to stop process-related work; it leaves the Lync client
        /// reference and the watcher to the disposal path.
        /// </summary>
        private void clientDied()
        {
            // A PID of -1 tells the shared handler that no Lync process belongs to it now.
            if (_subMenuHandler != null)
                _subMenuHandler.setLyncPID(-1);

            LyncLogger.logMessage("Client died", MessageType.MESSAGE_TRACE);
            try
            {
                if (_pobs != null)
                {
                    // Only a flag is set; the checker thread is not joined, so it may still be
                    // running when this method returns.
                    _pobs.KillSwitch = true;
                }
                // Logged even when no checker exists, since the null case falls through to this
                // line.
                LyncLogger.logMessage("Process threads closed", MessageType.MESSAGE_TRACE);
            }
            catch (Exception pex)
            {
                LyncLogger.logMessage("Failed to close 'process' threads pex: " + pex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Reports a lost connection only if a connection was last reported, then wakes the watcher
        /// so it looks at the client state again instead of waiting for a sign-out event.
        /// </summary>
        public void processCrashed(Boolean crash)
        {
            try
            {
                // Invoke indication only, if we need to do so
                if (_lyncApiConnectionState)
                {
                    LyncConnectedHandle handle = new LyncConnectedHandle(indicateLyncClientConnected);
                    // The report runs on a pool thread, so the listener may hear of it after the
                    // watcher has already woken.
                    handle.BeginInvoke(false, null, null);
                }

                LyncLogger.logMessage("Handling Lync crash: " + crash, MessageType.MESSAGE_WARNING);

                // Release waiting thread
                _mainSignal.Set();
            }
            catch (Exception eex)
            {
                // Failures are logged and not rethrown, so the caller sees no exception from a
                // crash report.
                LyncLogger.logMessage("Failed handling crash: " + eex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Forwards the flag to the listener; true after an unexpected SDK exception in the
        /// watcher, false on each polling pass without such an exception.
        /// </summary>
        private void indicateLyncComException(Boolean exception)
        {
            if (m_LyncListener != null)
                m_LyncListener.LyncComException(exception);
        }
        
        /// <summary>
        /// Reports the connection state to the listener and sets up or tears down the contact
        /// container and the sub menu to match.
        /// </summary>
        private void indicateLyncClientConnected(Boolean connected)
        {
            //Starting SubmenuHandler
            if (m_LyncListener != null)
            {
                // The state is recorded only while a listener is set, so after UnInitialize clears
                // the listener the last recorded value stays unchanged.
                _lyncApiConnectionState = connected;
                m_LyncListener.LyncConnected(connected);


            }
            // Any other case, including connected true with no client, uninitializes the container
            // below.
            if (_lyncClient != null && connected)
            {
                // A client attached but not yet signed in does neither setup nor teardown; the
                // SignedIn event reports again later.
                if (_lyncClient.State == ClientState.SignedIn)
                {
                    LyncLogger.logMessage("sub menu getting initialized", MessageType.MESSAGE_INFO);
                    // The container is given the contact manager again on each connected report
                    // while signed in.
                    _contactContainer.initialize(_lyncClient.ContactManager);
                    try
                    {
                        // The submenu handler is static and shared by all proxies; it is created
                        // once and only gets a new PID and container afterwards. Creating it takes
                        // seconds and starting it creates the submenu once, so a connection
                        // reported meanwhile waits for both.
                        lock (_subMenuHandlerLock)
                        {
                            if (_subMenuHandler == null)
                            {
                                _subMenuHandler = new SubMenuHandler();
                            }

                            // The PID is looked up anew on every connected report, so the shared
                            // handler follows the current Lync process.
                            _subMenuHandler.setLyncPID(LyncProcessHelper.getLyncPidIfRunning());
                            // Runs inside the lock so that a second connected report waits until
                            // this start has finished.
                            _subMenuHandler.startSubmenuHandler(_contactContainer, this);
                        }
                    }
                    catch (Exception _e)
                    {
                        // A failure here is logged with its stack trace; the container stays
                        // initialized and the listener has already been told.
                        LyncLogger.logMessage("Exception while creating submenu handler " + _e.Message + "    " + _e.StackTrace, MessageType.MESSAGE_ERROR);
                    }
                }                        
            }
            else
            {
                // Also reached for a disconnect report, so the container is torn down on every
                // lost connection.
                _contactContainer.uninitialize();
            }
        }

        /// <summary>
        /// Runs on a pool thread from the presence queue, after the host requests queued before it.
        /// </summary>
        private void presenceChanged(Availability presenceState)
        {
            // With no listener the change is dropped without a log line.
            if (m_LyncListener != null)
            {
                LyncLogger.logMessage("PresenceChanged[" + presenceState + "]", MessageType.MESSAGE_TRACE);
                // An exception from the listener faults only this task in the queue; the next
                // queued item still runs.
                m_LyncListener.PresenceChanged(presenceState);
            }
        }

        /// <summary>
        /// Runs on a pool thread started by createParticipantForCall; with no listener the
        /// participant is dropped.
        /// </summary>
        private void contactFound(MParticipant participant)
        {
            if (m_LyncListener != null)
            {
                LyncLogger.logMessage("contactFound[" + participant.DisplayName + "]", MessageType.MESSAGE_TRACE);
                m_LyncListener.ContactFound(participant);
            }
        }

        /// <summary>
        /// Turns a saved presence into the integer to publish: AutomaticAway becomes Away, every
        /// other value is cast unchanged, so a saved automatic away is restored as a plain Away.
        /// </summary>
        private int decideCurrentPresenceIntValue(Availability av)
        {
            int val = (int)(av == Availability.AutomaticAway ? Availability.Away : av);
            LyncLogger.logMessage(String.Format("Decoded presence: {0} as {1}", av, val), MessageType.MESSAGE_TRACE);
            return val;
        }

        /// <summary>
        /// Works out the presence to save before a call or a meeting: the bookkeeping's LyncSide
        /// when usable, otherwise the client's own availability, otherwise Free.
        /// </summary>
        private Availability detectCurrentPresence()
        {
            Availability code = Availability.Invalid;
            // checkClient may report a disconnect to the listener as a side effect; when it fails
            // no client query is made and the Free default below is used.
            if (checkClient())
            {
                try
                {
                    // InCall is excluded so a presence saved as "before the call" is never the
                    // call itself; Invalid means nothing has been recorded from Lync yet.
                    if (_ongoingMeeting.LyncSide != Availability.Invalid && _ongoingMeeting.LyncSide != Availability.InCall)
                    {
                        code = _ongoingMeeting.LyncSide;
                        LyncLogger.logMessage(String.Format("Acceptable presence: {0}", code), MessageType.MESSAGE_DEBUG);
                    }
                    else
                    {
                        // The display name and the activity are only logged; neither affects the
                        // result.
                        object displayName = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.DisplayName);
                        if (displayName != null)
                        {
                            LyncLogger.logMessage("Activity: " + (string)displayName, MessageType.MESSAGE_DEBUG);
                        }
                        object activity = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.Activity);
                        if (activity != null)
                        {
                            LyncLogger.logMessage("Activity: " + (string)activity, MessageType.MESSAGE_DEBUG);
                        }

                        // An empty activity id is passed on when Lync has none, so the converter
                        // always receives a string.
                        string activityId = "";
                        object imid = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.ActivityId);
                        if (imid != null)
                        {
                            activityId = (string)imid;
                            LyncLogger.logMessage("ActivityId: " + imid, MessageType.MESSAGE_DEBUG);
                        }

                        object availability = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.Availability);
                        if (availability != null)
                        {
                            // The converter uses both the availability and the activity id, which
                            // is how call and meeting activities published by setPresence can be
                            // recognised.
                            code = LyncPresenceHelper.convertToAvailability((ContactAvailability)availability, activityId);
                            LyncLogger.logMessage(String.Format("Found presence, defaulting to {0}", code), MessageType.MESSAGE_DEBUG);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LyncLogger.logMessage("Exception while getting presence: " + ex.Message, MessageType.MESSAGE_ERROR);
                }
            }
            // Invalid at this point means the client was not signed in, a query threw, or Lync
            // returned no availability; each of these yields Free.
            if (code == Availability.Invalid)
            {
                // Safe default condition
                code = Availability.Free;
                LyncLogger.logMessage(String.Format("Faulty presence, defaulting to {0}", code), MessageType.MESSAGE_DEBUG);
            }
            LyncLogger.logMessage(String.Format("Current presence: {0}", code), MessageType.MESSAGE_DEBUG);
            return code;
        }

        /// <summary>
        /// Publishes a presence asked for by the host and keeps the bookkeeping that clearPresence
        /// later uses to undo it.
        /// </summary>
        private void setPresence(Availability presenceState)
        {
            LyncLogger.logMessage("setPresence", MessageType.MESSAGE_TRACE);
            try
            {
                // While not signed in the request is parked rather than published; only the latest
                // parked value survives, and clientFound replays it.
                if (!checkClient())
                {
                    _duringLoginPresence = presenceState;
                    return;
                }

                // The meeting flags are refreshed first so the logged state and any later clear
                // see current calendar data.
                detectMeeting();
                LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Btbc Presence: {0} {1} {2} {3} {4} {5} moving to: {6}; Last {7}",
                    _ongoingMeeting.LyncSide, _ongoingMeeting.BtbcSide, _ongoingMeeting.LyncBeforeMeeting, _ongoingMeeting.LyncBeforeCall,
                    _ongoingMeeting.DefinitelyHasMeeting, _ongoingMeeting.ProbablyHasMeeting, presenceState, _ongoingMeeting.Direction),
                    MessageType.MESSAGE_TRACE);

                List<KeyValuePair<PublishableContactInformationType, object>> changes = new List<KeyValuePair<PublishableContactInformationType, object>>();
                if (presenceState == Availability.InCall)
                {
                    // Only the first InCall from the host saves the presence to return to.
                    // Example: Lync shows Away, the host sets InCall, LyncBeforeCall becomes Away;
                    // a second InCall finds BtbcSide already InCall and keeps Away.
                    if (_ongoingMeeting.BtbcSide != Availability.InCall)
                    {
                        LyncLogger.logMessage(string.Format("Btbc InCall, Lync was {0}", _ongoingMeeting.LyncSide), MessageType.MESSAGE_TRACE);
                        // At this point LyncSide still holds Lync's own presence, so
                        // detectCurrentPresence usually returns it rather than querying the
                        // client.
                        _ongoingMeeting.LyncBeforeCall = detectCurrentPresence();
                        LyncLogger.logMessage(string.Format("Lync saving: {0}", _ongoingMeeting.LyncBeforeCall), MessageType.MESSAGE_TRACE);
                    }
                    // Call and meeting presences are published as an activity id plus the fixed
                    // availability Busy; other states publish only the enum value cast to int.
                    changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.ActivityId, LyncPresenceHelper.phoneId()));
                    changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability,
                        (int)ContactAvailability.Busy));
                }
                else if (presenceState == Availability.InMeeting)
                {
                    LyncLogger.logMessage("Btbc InMeeting.", MessageType.MESSAGE_TRACE);
                    // Entering a meeting from the host saves nothing; the meeting presence saved
                    // by the Lync change handler is left as it was.
                    changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.ActivityId, LyncPresenceHelper.meetingId()));
                    changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability, (int)ContactAvailability.Busy));
                }
                else
                {
                    // Any other value is published as its own integer, with no mapping and no
                    // activity id.
                    changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability, (int)presenceState));
                }
                // Recorded before the publish begins, so the change event Lync raises for it can
                // find the host side and direction already set.
                _ongoingMeeting.BtbcSide = presenceState;
                _ongoingMeeting.Direction = PresenceChangeDirection.FromBtbc;

                LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Btbc Presence: {0} {1} {2} {3} {4} {5} moving to: {6}; Last {7}",
                    _ongoingMeeting.LyncSide, _ongoingMeeting.BtbcSide, _ongoingMeeting.LyncBeforeMeeting, _ongoingMeeting.LyncBeforeCall,
                    _ongoingMeeting.DefinitelyHasMeeting, _ongoingMeeting.ProbablyHasMeeting, presenceState, _ongoingMeeting.Direction),
                    MessageType.MESSAGE_DEBUG);

                LyncLogger.logMessage("Setting Lync client presence[" + presenceState + "]", MessageType.MESSAGE_INFO);
                // The publish is asynchronous; its outcome is reported to publishCompleted on the
                // SDK's thread, and the state string is not read back.
                _lyncClient.Self.BeginPublishContactInformation(changes, publishCompleted, "Update my status");
            }
            catch (Exception ex)
            {
                // A throw while building or starting the publish is logged here; the bookkeeping
                // written above stays as it is.
                LyncLogger.logMessage("Exception while setting presence: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Undoes a host presence: a reset forgets every saved presence, otherwise the presence
        /// saved before the call, or before the meeting, is published again.
        /// </summary>
        private void clearPresence(Availability presenceState)
        {
            LyncLogger.logMessage("clearPresence: " + (presenceState == Availability.None), MessageType.MESSAGE_TRACE);
            try
            {
                // The cleared value is parked in the same field setPresence uses, so only the
                // latest request made while not signed in is kept.
                if (!checkClient())
                {
                    _duringLoginPresence = presenceState;
                    return;
                }

                detectMeeting();
                LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Clear Presence: {0} {1} {2} {3} {4} {5} moving to: {6}; Last {7}",
                    _ongoingMeeting.LyncSide, _ongoingMeeting.BtbcSide, _ongoingMeeting.LyncBeforeMeeting, _ongoingMeeting.LyncBeforeCall,
                    _ongoingMeeting.DefinitelyHasMeeting, _ongoingMeeting.ProbablyHasMeeting, presenceState, _ongoingMeeting.Direction),
                    MessageType.MESSAGE_DEBUG);

                List<KeyValuePair<PublishableContactInformationType, object>> changes = new List<KeyValuePair<PublishableContactInformationType, object>>();
                // The host no longer claims any presence after a clear, in either branch.
                _ongoingMeeting.BtbcSide = Availability.Invalid;
                Availability newPresence = Availability.Invalid;
                if (presenceState == Availability.None)
                {
                    // A reset also forgets what Lync last showed, so the next
                    // detectCurrentPresence has to query the client.
                    _ongoingMeeting.LyncSide = Availability.Invalid;
                    _ongoingMeeting.LyncBeforeMeeting = Availability.Invalid;
                    _ongoingMeeting.LyncBeforeCall = Availability.Invalid;
                    LyncLogger.logMessage("Resetting Lync client presence.", MessageType.MESSAGE_DEBUG);
                    changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability, ContactAvailability.None));
                }
                else
                {
                    // InMeeting saved before the call means the call began during a meeting;
                    // whether the meeting still goes on decides what to restore.
                    if (_ongoingMeeting.LyncBeforeCall == Availability.InMeeting)
                    {
                        // Either calendar evidence counts: a busy-like calendar state or a
                        // non-empty meeting title or location.
                        if (_ongoingMeeting.DefinitelyHasMeeting || _ongoingMeeting.ProbablyHasMeeting)
                        {
                            newPresence = Availability.InMeeting;
                            LyncLogger.logMessage("Setting Lync client presence back to InMeeting.", MessageType.MESSAGE_INFO);
                            changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.ActivityId, LyncPresenceHelper.meetingId()));
                            changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability, (int)ContactAvailability.Busy));
                        }
                        else
                        {
                            // Example: Lync was Free before the meeting and InMeeting before the
                            // call; the call ends after the meeting, so the integer for Free is
                            // published and the saved meeting presence is forgotten.
                            newPresence = _ongoingMeeting.LyncBeforeMeeting;
                            LyncLogger.logMessage(String.Format("No meeting anymore, setting Lync client presence back to {0}.", _ongoingMeeting.LyncBeforeMeeting), MessageType.MESSAGE_INFO);
                            changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability,
                                decideCurrentPresenceIntValue(_ongoingMeeting.LyncBeforeMeeting)));
                            _ongoingMeeting.LyncBeforeMeeting = Availability.Invalid;
                        }
                    }
                    else
                    {
                        // The plain case: whatever was saved before the call is published back.
                        // Example: a saved AutomaticAway is published as Away through
                        // decideCurrentPresenceIntValue.
                        newPresence = _ongoingMeeting.LyncBeforeCall;
                        LyncLogger.logMessage(String.Format("Setting Lync client presence back to {0}.", newPresence), MessageType.MESSAGE_INFO);
                        changes.Add(new KeyValuePair<PublishableContactInformationType, object>(PublishableContactInformationType.Availability,
                            decideCurrentPresenceIntValue(_ongoingMeeting.LyncBeforeCall)));
                    }
                    // Any non-reset clear forgets the pre-call presence, so a second clear cannot
                    // restore it again.
                    _ongoingMeeting.LyncBeforeCall = Availability.Invalid;
                }
                // FromClearing lets the contact change handler recognise an InMeeting it sees next
                // as the result of this clear and keep LyncBeforeMeeting instead of overwriting
                // it.
                _ongoingMeeting.Direction = PresenceChangeDirection.FromClearing;

                LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Clear Presence: {0} {1} {2} {3} {4} {5} moving to: {6}; Last {7}",
                    _ongoingMeeting.LyncSide, _ongoingMeeting.BtbcSide, _ongoingMeeting.LyncBeforeMeeting, _ongoingMeeting.LyncBeforeCall,
                    _ongoingMeeting.DefinitelyHasMeeting, _ongoingMeeting.ProbablyHasMeeting, newPresence, _ongoingMeeting.Direction),
                    MessageType.MESSAGE_DEBUG);
                // Same asynchronous publish as setPresence, finishing in publishCompleted.
                _lyncClient.Self.BeginPublishContactInformation(changes, publishCompleted, "Update my status");
            }
            catch (Exception ex)
            {
                // A failure here leaves the bookkeeping as already changed above, even though
                // nothing was published.
                LyncLogger.logMessage("Exception while clearing presence: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Runs on the SDK's thread when a publish completes; a publish that failed is logged there.
        /// </summary>
        private void publishCompleted(IAsyncResult result)
        {
            try
            {
                // EndPublishContactInformation raises any failure of the publish, which is how it
                // reaches the catch below.
                _lyncClient.Self.EndPublishContactInformation(result);
            }
            catch (Exception ex)
            {
                LyncLogger.logMessage("Exception while publishing presence: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Body of the watcher thread: polls for a Lync process every second, attaches to the
        /// client, waits while signed in, and on leaving the loop unsubscribes from the client and
        /// clears the listener.
        /// </summary>
        private void lyncWatchProcess()
        {
            LyncLogger.logMessage("Watcher thread started...", MessageType.MESSAGE_DEBUG);
            // A second watcher started while one runs returns at once and leaves the first in
            // charge.
            if (_isLyncWatchThreadRunning)
            {
                LyncLogger.logMessage("Watcher already running.", MessageType.MESSAGE_WARNING);
                return;
            }

            // Set by an unexpected SDK exception so the same pass does not also report "no COM
            // exception" below.
            bool disposeAndReaquire = false;
            _isLyncWatchThreadRunning = true;
            LyncLogger.logMessage("Watcher thread: " + Thread.CurrentThread.ManagedThreadId, MessageType.MESSAGE_TRACE);
            do
            {
                // Fire and forget, encapsulate any exceptions to ensure
                // that any trouble will not hurt lync proxy thread-wise.
                try
                {
                    // Cleared at the start of each pass, so only an exception in this pass
                    // suppresses the false report.
                    disposeAndReaquire = false;
                    // Simple sanity check / clean up
                    if (_lyncClient == null && LyncProcessHelper.getLyncPidIfRunning() > 0)
                    {
                        LyncLogger.logMessage("Lync processes are running.", MessageType.MESSAGE_TRACE);
                        _lyncClient = LyncClient.GetClient(false);

                        // These handlers stay on this client instance until the clean-up after the
                        // loop removes them.
                        _lyncClient.StateChanged += new EventHandler<ClientStateChangedEventArgs>(_LyncClient_StateChanged);
                        _lyncClient.SignInDelayed += new EventHandler<SignInDelayedEventArgs>(_LyncClient_SignInDelayed);
                        _lyncClient.CredentialRequested += new EventHandler<CredentialRequestedEventArgs>(_LyncClient_CredentialRequested);
                        try
                        {
                            // Subscribing to the self contact can fail before sign-in; the
                            // SignedIn case subscribes again, so a failure here is only logged.
                            _lyncClient.Self.Contact.ContactInformationChanged += new EventHandler<ContactInformationChangedEventArgs>(_LyncClient_ContactInformationChanged);
                            LyncLogger.logMessage("Connected self presence", MessageType.MESSAGE_DEBUG);
                        }
                        catch (Exception exInformationChanged)
                        {
                            LyncLogger.logMessage("Connecting self presence failed: " + exInformationChanged.Message, MessageType.MESSAGE_DEBUG);
                        }

                        LyncLogger.logMessage("Lync client available", MessageType.MESSAGE_INFO);
                        ClientFoundInvokeHandle handle = new ClientFoundInvokeHandle(clientFound);
                        // clientFound runs on a pool thread so the watcher is not held up by the
                        // process checker start and the presence replay.
                        handle.BeginInvoke(null, null);
                    }
                    // An Invalid client is dropped so the next pass attaches afresh; a disconnect
                    // is reported only if a connection had been reported.
                    if (_lyncClient != null && _lyncClient.State == ClientState.Invalid)
                    {
                        _lyncClient = null;
                        LyncLogger.logMessage("Lync client in invalid state, retrying..", MessageType.MESSAGE_DEBUG);

                        // Indicate lync connection is down if former state does not match with
                        // currently observed state.
                        if (_lyncApiConnectionState)
                        {
                            LyncConnectedHandle handle = new LyncConnectedHandle(indicateLyncClientConnected);
                            handle.BeginInvoke(false, null, null);
                        }
                    }
                }
                catch (Exception eLyncClient)
                {
                    // Any exception type other than ClientNotFoundException and
                    // NullReferenceException is treated as an SDK failure: it is logged, reported
                    // to the listener as a COM exception, and marks this pass.
                    if (eLyncClient.GetType() != typeof(ClientNotFoundException) && eLyncClient.GetType() != typeof(NullReferenceException))
                    {
                        LyncLogger.logMessage("Exception while registering with Lync: " + eLyncClient.Message + ", retrying..", MessageType.MESSAGE_ERROR);
                        disposeAndReaquire = true;

                        LyncComExceptionHandle handle = new LyncComExceptionHandle(indicateLyncComException);
                        handle.BeginInvoke(true, null, null);

                        if (eLyncClient.InnerException != null)
                        {
                            // Some rather exceptional exception in Lync SDK, dump more information
                            if (LyncLogger.getLoggingLevel() == MessageType.MESSAGE_INFO)
                            {
                                LyncLogger.logMessage("InnerException while registering with Lync: " + eLyncClient.InnerException.Message + " code: " + eLyncClient.InnerException.GetType() + ".", MessageType.MESSAGE_ERROR);
                            }
                        }
                    }
                    else if (eLyncClient != null && LyncLogger.getLoggingLevel() == MessageType.MESSAGE_INFO)
                    {
                        LyncLogger.logMessage("Null or ClientNotFound Exception while registering with Lync: " + eLyncClient.Message + ", retrying..", MessageType.MESSAGE_ERROR);
                        if (eLyncClient.InnerException != null)
                        {
                            // Some rather exceptional exception in Lync SDK, dump more information
                            LyncLogger.logMessage("InnerException while registering with Lync: " + eLyncClient.InnerException.Message + " code: " + eLyncClient.InnerException.GetType() + ".", MessageType.MESSAGE_ERROR);
                        }
                    }


                    // After any exception the client reference is dropped, so the next pass starts
                    // attaching again.
                    _lyncClient = null;
                    // Indicate lync connection is down if former state does not match with
                    // currently observed state.
                    if (_lyncApiConnectionState)
                    {
                        LyncConnectedHandle handle = new LyncConnectedHandle(indicateLyncClientConnected);
                        handle.BeginInvoke(false, null, null);
                    }
                }
                // Only a signed-in client makes the watcher wait; it wakes on a SignedOut event, a
                // processCrashed call or UnInitialize, and then starts another pass.
                if (_lyncClient != null && _lyncClient.State == ClientState.SignedIn)
                {
                    LyncLogger.logMessage("Waiting for events", MessageType.MESSAGE_TRACE);
                    _mainSignal.WaitOne();
                }
                else 
                {
                    if (!disposeAndReaquire)
                    {
                        // Each polling pass without an SDK exception reports false, so the
                        // listener hears false about once a second while Lync is missing or not
                        // signed in.
                        LyncComExceptionHandle handle = new LyncComExceptionHandle(indicateLyncComException);
                        handle.BeginInvoke(false, null, null);
                    }

                    LyncLogger.logMessage("Sleeping before checking", MessageType.MESSAGE_TRACE);
                    // THREAD_SLEEP_INTERVAL is 1000 ms, which sets the polling rate.
                    Thread.Sleep(THREAD_SLEEP_INTERVAL);

                    // When this watcher was created, the mutex was in blocking state (false given above).
                    // Since Lync is now missing, let's set it to zero to block in next iteration
                    _mainSignal.Reset();
                }
            } while (!_isDisposing);

            // Now that we are out of loop, out instance is being disposed; clean-up due things
            try
            {
                // Removing with new delegate instances works because delegates compare equal when
                // target and method match.
                if (_lyncClient != null)
                {
                    _lyncClient.StateChanged -= new EventHandler<ClientStateChangedEventArgs>(_LyncClient_StateChanged);
                    _lyncClient.SignInDelayed -= new EventHandler<SignInDelayedEventArgs>(_LyncClient_SignInDelayed);
                    _lyncClient.CredentialRequested -= new EventHandler<CredentialRequestedEventArgs>(_LyncClient_CredentialRequested);
                    try
                    {
                        // Nested so that a failure on the self contact does not skip clearing
                        // _lyncClient below.
                        _lyncClient.Self.Contact.ContactInformationChanged -= new EventHandler<ContactInformationChangedEventArgs>(_LyncClient_ContactInformationChanged);
                        LyncLogger.logMessage("Disconnected self presence", MessageType.MESSAGE_DEBUG);
                    }
                    catch (Exception exInformationChanged)
                    {
                        LyncLogger.logMessage("Disconnecting self presence failed: " + exInformationChanged.Message, MessageType.MESSAGE_DEBUG);
                    }
                    _lyncClient = null;
                }
            }
            catch (Exception eLyncClient)
            {
                LyncLogger.logMessage("Exception while disposing Lync: " + eLyncClient.Message, MessageType.MESSAGE_ERROR);
                if (eLyncClient.InnerException != null && LyncLogger.getLoggingLevel() == MessageType.MESSAGE_INFO)
                {
                    // Some rather exceptional exception in Lync SDK, dump more information
                    LyncLogger.logMessage("InnerException while disposing Lync: " + eLyncClient.InnerException.Message + " code: " + eLyncClient.InnerException.GetType() + ".", MessageType.MESSAGE_ERROR);
                }
            }

            // Cleared here as well as in UnInitialize, so no report reaches the host after the
            // watcher ends.
            if (m_LyncListener != null)
            {
                m_LyncListener = null;
            }

            LyncLogger.logMessage("Disposed.", MessageType.MESSAGE_DEBUG);
            // Reset last so a later Initialize can start a watcher that is not turned away by the
            // running check.
            _isLyncWatchThreadRunning = false;

        }
        #endregion

        #region event subscribed methods
        /// <summary>
        /// Runs on the SDK's event thread; only SignedIn and SignedOut lead to any action, and
        /// every exception is caught and logged.
        /// </summary>
        private void _LyncClient_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            try
            {
                LyncLogger.logMessage("State event: " + e.StatusCode + ". Moving from state: " + e.OldState + " to " + e.NewState, MessageType.MESSAGE_TRACE);
                switch (e.NewState)
                {
                    case ClientState.Invalid:
                    case ClientState.Uninitialized:
                        break;
                    case ClientState.SigningIn:
                        break;
                    // Self presence is subscribed again on every sign-in, in place of the
                    // subscription made when the client was found or at an earlier sign-in, and
                    // the connection is reported.
                    case ClientState.SignedIn:
                        try
                        {
                            // Removing before adding keeps one subscription. Example: subscribed
                            // when the client was found, then SignedIn: the removal takes that one
                            // away and the addition puts back exactly one.
                            _lyncClient.Self.Contact.ContactInformationChanged -= new EventHandler<ContactInformationChangedEventArgs>(_LyncClient_ContactInformationChanged);
                            _lyncClient.Self.Contact.ContactInformationChanged += new EventHandler<ContactInformationChangedEventArgs>(_LyncClient_ContactInformationChanged);
                            LyncLogger.logMessage("Signed in, connected self presence", MessageType.MESSAGE_DEBUG);

                            // Indicating to user that Lync is ready to serve
                            LyncConnectedHandle handle = new LyncConnectedHandle(indicateLyncClientConnected);
                            // The connected report runs on a pool thread and, with the client now
                            // signed in, sets up the contact container and the sub menu.
                            handle.BeginInvoke(true, null, null);
                        }
                        catch (Exception ex)
                        {
                            LyncLogger.logMessage("Failed to connect to self presence: " + ex.Message, MessageType.MESSAGE_WARNING);
                        }
                        break;
                    case ClientState.SigningOut:
                        break;
                    case ClientState.SignedOut:
                        // The NewState test always holds in this case; only the OldState part
                        // decides whether the extra line is logged.
                        if (e.NewState == ClientState.SignedOut && e.OldState == ClientState.SignedIn)
                        {
                            LyncLogger.logMessage("Signing out, self presence no longer observed.", MessageType.MESSAGE_DEBUG);
                        }
                        LyncLogger.logMessage("Release waiting thread.", MessageType.MESSAGE_DEBUG);

                        // Indicating to user that Lync is out of events
                        if (_lyncApiConnectionState)
                        {
                            LyncConnectedHandle handle = new LyncConnectedHandle(indicateLyncClientConnected);
                            handle.BeginInvoke(false, null, null);
                        }
                        // Release waiting thread
                        _mainSignal.Set();
                        break;
                    default:
                        LyncLogger.logMessage("Not observer state: " + e.NewState, MessageType.MESSAGE_TRACE);
                        break;
                }
            }
            catch (Exception ex)
            {
                LyncLogger.logMessage("Error ex: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }

        /// <summary>
        /// Only logged; a delayed sign-in changes nothing here.
        /// </summary>
        private void _LyncClient_SignInDelayed(object sender, SignInDelayedEventArgs e)
        {
            LyncLogger.logMessage("Sign in delayed event: " + e.StatusCode + " delayed for " + e.EstimatedStartDelay, MessageType.MESSAGE_DEBUG);
        }

        /// <summary>
        /// Only logged; this class does not answer the credential request.
        /// </summary>
        private void _LyncClient_CredentialRequested(object sender, CredentialRequestedEventArgs e)
        {
            LyncLogger.logMessage("Credentials requested event: " + e.Type + " for " + e.UserName, MessageType.MESSAGE_DEBUG);
        }

        /// <summary>
        /// Runs on the SDK's event thread for self contact changes; refreshes the meeting flags on
        /// calendar changes and, on presence changes, updates the bookkeeping and queues a report
        /// to the host.
        /// </summary>
        private void _LyncClient_ContactInformationChanged(object sender, ContactInformationChangedEventArgs e)
        {
            LyncLogger.logMessage("ContactInformationChanged event", MessageType.MESSAGE_TRACE);
            try
            {
                try
                {
                    // Any of these calendar or location fields changing refreshes the meeting
                    // flags.
                    if (e.ChangedContactInformation.Contains(ContactInformationType.SelfMeetingCalendarState) ||
                        e.ChangedContactInformation.Contains(ContactInformationType.NextMeetingCalendarState) ||
                        e.ChangedContactInformation.Contains(ContactInformationType.NextMeetingTime) ||
                        e.ChangedContactInformation.Contains(ContactInformationType.LocationName) ||
                        e.ChangedContactInformation.Contains(ContactInformationType.LocationSubject))
                    {
                        detectMeeting();
                    }
                }
                catch (Exception mex)
                {
                    // A failure while refreshing the meeting flags is logged and does not stop the
                    // presence handling below.
                    LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Meeting exception while contact change: {0}", mex), MessageType.MESSAGE_WARNING);
                }

                if (e.ChangedContactInformation.Contains(ContactInformationType.Availability) ||
                    e.ChangedContactInformation.Contains(ContactInformationType.Activity) ||
                    e.ChangedContactInformation.Contains(ContactInformationType.ActivityId))
                {
                    // Without a signed-in client the change is dropped; checkClient reports the
                    // disconnect if needed.
                    if (!checkClient())
                        return;

                    // The display name and the activity are only logged.
                    object displayName = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.DisplayName);
                    if (displayName != null)
                    {
                        LyncLogger.logMessage("DisplayName: " + (string)displayName, MessageType.MESSAGE_TRACE);
                    }
                    object activity = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.Activity);
                    if (activity != null)
                    {
                        LyncLogger.logMessage("Activity: " + (string)activity, MessageType.MESSAGE_TRACE);
                    }

                    // An empty activity id is passed on when none is set, as in
                    // detectCurrentPresence.
                    string activityId = "";
                    object imid = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.ActivityId);
                    if (imid != null)
                    {
                        activityId = (string)imid;
                        LyncLogger.logMessage("ActivityId: " + imid, MessageType.MESSAGE_DEBUG);
                    }

                    object availability = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.Availability);
                    if (availability != null)
                    {
                        ContactAvailability ca = (ContactAvailability)availability;
                        // The converter turns Lync's availability and activity id into the host's
                        // presence value.
                        Availability ja = LyncPresenceHelper.convertToAvailability(ca, activityId);
                        LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Lync Presence: {0} {1} {2} {3} {4} {5} moving to: {6}; Last {7}",
                            _ongoingMeeting.LyncSide, _ongoingMeeting.BtbcSide, _ongoingMeeting.LyncBeforeMeeting, _ongoingMeeting.LyncBeforeCall,
                            _ongoingMeeting.DefinitelyHasMeeting, _ongoingMeeting.ProbablyHasMeeting, ja, _ongoingMeeting.Direction),
                            MessageType.MESSAGE_TRACE);
                        // A meeting that neither side already shows begins here; the presence to
                        // return to after it is saved unless the meeting was restored by a clear.
                        if (ja == Availability.InMeeting && _ongoingMeeting.LyncSide != Availability.InMeeting && _ongoingMeeting.BtbcSide != Availability.InMeeting)
                        {
                            // The clear that restored the meeting left LyncBeforeMeeting as it
                            // was, so it is kept.
                            if (_ongoingMeeting.Direction == PresenceChangeDirection.FromClearing)
                            {
                                // Don't overwrite, just note we have some meeting going on
                                LyncLogger.logMessage(String.Format("Moved back to InMeeting presence changed by clearing. Keeping: {0}", _ongoingMeeting.LyncBeforeMeeting), MessageType.MESSAGE_DEBUG);
                            }
                            else
                            {
                                // LyncSide still holds the previous value here. Example: Lync was
                                // Free, the calendar makes it InMeeting, detectCurrentPresence
                                // returns Free, so LyncBeforeMeeting becomes Free.
                                Availability ojaNow = detectCurrentPresence();
                                LyncLogger.logMessage(String.Format("Lync in meeting (system). Saving: {0}", ojaNow), MessageType.MESSAGE_DEBUG);
                                _ongoingMeeting.LyncBeforeMeeting = ojaNow;
                            }
                        }
                        else if (ja != Availability.InCall)
                        {
                            LyncLogger.logMessage(String.Format("Lync presence manually changed {0}; clearing rollback presences.", ja), MessageType.MESSAGE_DEBUG);
                            _ongoingMeeting.LyncBeforeCall = Availability.Invalid;
                            _ongoingMeeting.LyncBeforeMeeting = Availability.Invalid;
                        }
                        // Recorded after the branches above, which still needed the previous
                        // LyncSide.
                        _ongoingMeeting.LyncSide = ja;
                        // FromLync replaces FromBtbc or FromClearing, so only the change that
                        // directly follows a clear sees FromClearing.
                        _ongoingMeeting.Direction = PresenceChangeDirection.FromLync;

                        LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Lync Presence: {0} {1} {2} {3} {4} {5} moving to: {6}; Last {7}",
                            _ongoingMeeting.LyncSide, _ongoingMeeting.BtbcSide, _ongoingMeeting.LyncBeforeMeeting, _ongoingMeeting.LyncBeforeCall,
                            _ongoingMeeting.DefinitelyHasMeeting, _ongoingMeeting.ProbablyHasMeeting, ja, _ongoingMeeting.Direction),
                            MessageType.MESSAGE_TRACE);

                        LyncLogger.logMessage("Delivering Lync client presence[" + ca + "][" + activityId + "] is " + ja, MessageType.MESSAGE_INFO);

                        // The listener is called on a thread-pool thread, in the order of the
                        // changes, so the Lync event thread is not blocked by the upper layer.
                        PresenceStateHandle handle = new PresenceStateHandle(presenceChanged);
                        // Shares the queue with host requests, so this report reaches the listener
                        // after any set or clear queued before it.
                        queueInOrder(handle, ja);
                    }
                }
            }
            catch (Exception ex)
            {
                LyncLogger.logMessage("Exception when Lync contact information changed: " + ex.Message, MessageType.MESSAGE_ERROR);
            }
        }
        #endregion

        /// <summary>
        /// True only for an attached, signed-in client; on false it logs why and reports a
        /// disconnect if a connection had been reported.
        /// </summary>
        private bool checkClient()
        {
            bool retval = (_lyncClient != null && _lyncClient.State == ClientState.SignedIn);
            if (!retval)
            {
                if (_lyncClient == null)
                {
                    LyncLogger.logMessage("Lync client not available.", MessageType.MESSAGE_WARNING);
                }
                else
                {
                    LyncLogger.logMessage("Lync client in wrong state: " + _lyncClient.State, MessageType.MESSAGE_WARNING);
                }

                // Indicate lync connection is down if former state does not match with
                // currently observed state.
                if (_lyncApiConnectionState)
                {
                    // Callers use this check before each client query, so a lost client is
                    // reported as soon as any of them notices it.
                    LyncConnectedHandle handle = new LyncConnectedHandle(indicateLyncClientConnected);
                    handle.BeginInvoke(false, null, null);
                }
            }
            return retval;
        }

        /// <summary>
        /// Publishes the presence parked while the client was not signed in, then clears the parked
        /// value.
        /// </summary>
        private void enforceDuringLoginPresence()
        {
            try
            {
                // Returning here skips the reset below, so the parked value waits for the next
                // attach.
                if (!checkClient())
                    return;

                // Set value if one was stored right during new login detection,
                // otherwise do not attempt to enforce any. Due to connection reset
                // we should drop the value when it has been taken into use.
                if (_duringLoginPresence == Availability.None)
                {
                    LyncLogger.logMessage("No presence value to take into use.", MessageType.MESSAGE_TRACE);
                    return;
                }
                LyncLogger.logMessage("Enforcing a presence[" + _duringLoginPresence + "] set before client connection.", MessageType.MESSAGE_DEBUG);

                // Using setter to enforce normal internal behaviour for rollbacks of meetings
                setPresence(_duringLoginPresence);
            }
            catch (Exception pex)
            {
                LyncLogger.logMessage("Failed to set preset presence ex: " + pex.Message, MessageType.MESSAGE_WARNING);
            }

            // Reached after a replay attempt, whether it published or threw, so a parked value is
            // tried only once.
            _duringLoginPresence = Availability.None;
        }

        /// <summary>
        /// Refreshes the two meeting flags from the self contact's calendar data; public so other
        /// code can trigger it, and called before each set or clear.
        /// </summary>
        public void detectMeeting()
        {
            // Without a signed-in client and its self contact the flags keep their earlier values.
            if (!checkClient() || _lyncClient.Self == null || _lyncClient.Self.Contact == null)
            {
                LyncLogger.logMessage("No reason to continue", MessageType.MESSAGE_WARNING);
                return;
            }

            try
            {
                // The as casts give null when a field is missing or not a string, which the empty
                // checks below treat as no meeting detail.
                string title = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.LocationSubject) as string;
                string location = _lyncClient.Self.Contact.GetContactInformation(ContactInformationType.LocationName) as string;
                // The direct cast throws when the calendar state is missing, and the outer catch
                // then leaves both flags as they were.
                ContactCalendarState status = (ContactCalendarState)_lyncClient.Self.Contact.GetContactInformation(ContactInformationType.SelfMeetingCalendarState);
                LyncLogger.logMessage("Meeting \"" + title + "\" at location \"" + location + "\" state: " + status, MessageType.MESSAGE_TRACE);

                // Example: a meeting title with an empty location still sets ProbablyHasMeeting to
                // true.
                _ongoingMeeting.ProbablyHasMeeting = (!String.IsNullOrEmpty(title) || !String.IsNullOrEmpty(location));
                // Free and any state not listed clear DefinitelyHasMeeting; the five listed states
                // set it.
                switch (status)
                {
                    case ContactCalendarState.Free:
                    default:
                        _ongoingMeeting.DefinitelyHasMeeting = false;
                        LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "State {0} does not indicate meeting.", status), MessageType.MESSAGE_DEBUG);
                        break;
                    case ContactCalendarState.Busy:
                    case ContactCalendarState.Tentative:
                    case ContactCalendarState.OutOfOffice:
                    case ContactCalendarState.WorkingElsewhere:
                    case ContactCalendarState.StudyingBusy:
                        _ongoingMeeting.DefinitelyHasMeeting = true;
                        LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "State {0} does indicate meeting.", status), MessageType.MESSAGE_DEBUG);
                        break;
                }
                try
                {
                    // The next meeting is only logged; its own catch keeps a failure here from
                    // undoing the flags already set.
                    ContactCalendarState status2 = (ContactCalendarState)_lyncClient.Self.Contact.GetContactInformation(ContactInformationType.NextMeetingCalendarState);
                    LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "NextMeeting state: {0}", status2), MessageType.MESSAGE_TRACE);
                    // Free and Unknown skip the time lookup, since no next meeting is logged for
                    // them.
                    if (status2 != ContactCalendarState.Free && status2 != ContactCalendarState.Unknown)
                    {
                        DateTime time = (DateTime)_lyncClient.Self.Contact.GetContactInformation(ContactInformationType.NextMeetingTime);
                        LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Next Meeting at \"{0}\" state: {1}", time, status2), MessageType.MESSAGE_TRACE);
                    }
                }
                catch (Exception mex)
                {
                    LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "No next meeting exception: {0}", mex), MessageType.MESSAGE_WARNING);
                }


            }
            catch (Exception mex)
            {
                // Logged as an error; the flags may be partly updated if the failure came after
                // the first assignment.
                LyncLogger.logMessage(String.Format(CultureInfo.CurrentCulture, "Meeting exception: {0}", mex), MessageType.MESSAGE_ERROR);
            }
        }
        

    }
}
