/*
 * Connects a LyncProxy to a native listener held as a raw pointer. Initialize registers this
 * object as the proxy's LyncListener and starts the proxy. The listener callbacks (LyncConnected,
 * PresenceChanged, ContactFound, Message, LyncComException) are passed on through m_Listener, but
 * only when a native listener has been set. PresenceChanged also caches the availability so
 * GetPresence can answer without calling the proxy. Errors from initialization, translated-string
 * setup and UnInitialize are caught and reported through the same Message path, so they vanish
 * when no listener is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using LyncWrapper;

namespace LyncAdapter
{
    public class LyncBridgePrivate : 
        LyncWrapper.LyncListener, 
        IDisposable
    {
        private readonly LyncWrapper.LyncProxy m_LyncProxy;

        /// <summary>
        /// This class does not allocate or free this pointer. While it is null, callbacks and error
        /// messages are dropped.
        /// </summary>
        private unsafe LyncListener* m_Listener;

        /// <summary>
        /// Holds the last state passed to PresenceChanged, and the enum's default until the first
        /// call.
        /// </summary>
        private Availability m_Availability;

        public LyncBridgePrivate()
        {
            m_LyncProxy = new LyncWrapper.LyncProxy();
        }

        private void ReleaseManaged()
        {
            UnInitialize();
        }

        public void Initialize()
        {
            try
            {
                // The proxy's listener is set before its Initialize runs. UnInitialize treats a
                // non-null listener as the "initialized" flag.
                m_LyncProxy.m_LyncListener = this;
                m_LyncProxy.Initialize();
            }
            catch (Exception ex)
            {
                Message("Failed to initialize: Exception: " + ex.ToString(), enMessageType.Error);
            }
        }

        public unsafe void InitializeTranslatedStrings(std.map* translatedStrings)
        {
            try
            {
                m_LyncProxy.InitializeTranslatedStrings(convertMapToDictionary(translatedStrings));
            }
            catch (Exception ex)
            {
                Message("Failed to initialize translated strings: Exception: " + ex.ToString(), enMessageType.Error);
            }
        }

        public void UnInitialize()
        {
            try
            {
                // A second UnInitialize, for example a direct call followed by Dispose, finds the
                // listener already cleared and does nothing. If the proxy's UnInitialize throws,
                // the listener stays set, so a later call will try again.
                if (m_LyncProxy.m_LyncListener != null)
                {
                    m_LyncProxy.UnInitialize();
                    m_LyncProxy.m_LyncListener = null;
                }
            }
            catch (Exception ex)
            {
                Message("Failed to uninitialize: Exception: " + ex.ToString(), enMessageType.Error);
            }
        }

        public unsafe void SetListener(LyncListener* listener)
        {
            m_Listener = listener;
        }

        public unsafe LyncListener* GetListener()
        {
            return m_Listener;
        }

        public void SetPresence(Availability presence)
        {
            m_LyncProxy.PresenceSet(presence);
        }

        public Availability GetPresence()
        {
            return m_Availability;
        }

        public void ClearAutomatedPresence(Availability presence, [MarshalAs(UnmanagedType.U1)] bool reset)
        {
            m_LyncProxy.PresenceClear(presence, reset);
        }

        public void SetLoggingLevel(enMessageType level)
        {
            // The cast converts by numeric value, so enMessageType and MessageType must keep
            // matching values. The reverse cast in Message depends on the same rule.
            m_LyncProxy.LoggingLevelSet((MessageType)level);
        }

        public unsafe void LyncConnected(bool connected)
        {
            if (m_Listener != null)
            {
                m_Listener->LyncConnected(connected);
            }
        }

        public unsafe void PresenceChanged(Availability presenceState)
        {
            // The value is cached before the native listener is notified, so GetPresence sees the
            // new state even when no listener is set.
            m_Availability = presenceState;
            if (m_Listener != null)
            {
                m_Listener->PresenceChanged(presenceState);
            }
        }

        public unsafe void ContactFound(MParticipant participant)
        {
            if (m_Listener != null)
            {
                m_Listener->ContactFound(participant);
            }
        }

        public void Message(string origin, string text, MessageType type)
        {
            // The origin is joined to the text, so origin "Proxy" with text "ready" is forwarded
            // as "Proxy: ready".
            Message(origin + ": " + text, (enMessageType)type);
        }

        public unsafe void LyncComException(bool exception)
        {
            if (m_Listener != null)
            {
                m_Listener->LyncComException(exception);
            }
        }

        private unsafe void Message(string text, enMessageType type)
        {
            if (m_Listener != null)
            {
                m_Listener->Message(text, type);
            }
        }

        private unsafe Dictionary<string, string> convertMapToDictionary(std.map* map)
        {
            // Dereferences the pointer to build the dictionary, so a null map pointer cannot be
            // passed.
            return new Dictionary<string, string>(*map);
        }

        private void ReleaseUnmanaged()
        {
            UnInitialize();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The proxy is disposed in finally, so it is released even if ReleaseManaged throws.
            // The finalizer path only uninitializes and leaves the proxy alone.
            if (disposing)
            {
                try
                {
                    ReleaseManaged();
                }
                finally
                {
                    m_LyncProxy.Dispose();
                }
            }
            else
            {
                ReleaseUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses finalization because the managed path has already released everything.
            GC.SuppressFinalize(this);
        }
    }
}
