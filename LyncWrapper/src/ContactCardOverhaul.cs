/*
 * Watches Lync conversations for an audio/video call that has connected, works out a phone number
 * for the remote party, ends the call, and passes the result to a consumer. Records travel through
 * a concurrent queue shared with that consumer, and the shared AutoResetEvent is set after
 * enqueueing to wake it. If a newly added conversation is not yet connected, the handler
 * subscribes to its AV modality state changes, which lead to the same handleConversation path.
 * Exceptions from handling are turned into Log records rather than leaving the event handlers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using System.Collections.Concurrent;
using System.Threading;

namespace LyncWrapper
{
    /// <summary>
    /// One queued message: Call records fill number, uri and the name fields, while Log records
    /// fill only logtext and loglevel.
    /// </summary>
    public class LyncObserverData
    {
        public LyncObserverAction act;
        public string number;
        public string uri;
        public string firstName;
        public string lastName;
        public string displayName;
        public string logtext;
        public MessageType loglevel;
    }

    public enum LyncObserverAction
    {
        Call,
        Log
    }

    public class LyncObserverThread
    {
        /// <summary>
        /// A URI containing this character is treated as an address rather than a phone number.
        /// </summary>
        const string constAt_ = "@";

        private LyncProxy proxy_;
        private ConcurrentQueue<LyncObserverData> sq_;
        private AutoResetEvent signal_;

        /// <summary>
        /// The constructor replaces this empty list with the proxy's own list object, so changes
        /// the proxy makes to that list are seen by needsPhoneResolving.
        /// </summary>
        private List<Availability> callPresencesList_ = new List<Availability>();

        /// <summary>
        /// The queue and signal must be the same instances the consumer drains and waits on.
        /// </summary>
        public LyncObserverThread(LyncProxy proxy, ConcurrentQueue<LyncObserverData> sq, AutoResetEvent signal)
        {
            proxy_ = proxy;
            sq_ = sq;
            signal_ = signal;
            callPresencesList_ = proxy_._forceCallPresencesList;
        }

        /// <summary>
        /// Runs on the observer's own thread, which it raises to the highest priority.
        /// </summary>
        public void Start()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
        }

        public void Stop()
        {
        }

        /// <summary>
        /// If AV is already connected the call is handled at once; otherwise handling is deferred
        /// to LyncObserverThread_ModalityStateChanged.
        /// </summary>
        public void LyncObserverThread_ConversationAddedObserver(object sender, Microsoft.Lync.Model.Conversation.ConversationManagerEventArgs e)
        {
            if (e.Conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected)
            {
                try
                {
                    handleConversation(e.Conversation);
                }
                catch (Exception ex)
                {
                    LyncObserverData data = new LyncObserverData();
                    data.act = LyncObserverAction.Log;
                    data.logtext = "Failed to start handling call ex: " + ex.Message;
                    data.loglevel = MessageType.MESSAGE_FATAL;
                    sq_.Enqueue(data);
                    signal_.Set();
                }
            }
            else
            {
                e.Conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged += LyncObserverThread_ModalityStateChanged;
            }
        }

        public void LyncObserverThread_ModalityStateChanged(object sender, Microsoft.Lync.Model.Conversation.ModalityStateChangedEventArgs e)
        {
            AVModality avmodality = sender as AVModality;
            if (avmodality != null)
            {
                // Both the modality's current state and the event's new state are accepted as
                // proof of connection.
                if (avmodality.State == ModalityState.Connected || e.NewState == ModalityState.Connected)
                {
                    try
                    {
                        handleConversation(avmodality.Conversation);
                    }
                    catch (Exception ex)
                    {
                        LyncObserverData data = new LyncObserverData();
                        data.act = LyncObserverAction.Log;
                        data.logtext = "Failed to start handling call when modified ex: " + ex.Message;
                        data.loglevel = MessageType.MESSAGE_FATAL;
                        sq_.Enqueue(data);
                        signal_.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Only conversations with fewer than three participants are handled; larger ones are
        /// ignored without any record.
        /// </summary>
        private void handleConversation(Conversation c)
        {
            IList<Participant> participants = c.Participants;
            if (participants.Count < 3)
            {
                // The remote party is whichever of the first two participants is not self. An
                // exception here reaches the caller's catch and becomes a fatal Log record.
                Participant participant = participants[0];
                if (participant.IsSelf)
                {
                    participant = participants[1];
                }

                ContactEndpoint remoteEp = participant.Modalities[ModalityTypes.AudioVideo].Endpoint;
                string contactNumber = string.Empty;

                string uri = remoteEp.Uri;
                string contactUri = participant.Contact.Uri;
                string firstName = participant.Contact.GetContactInformation(ContactInformationType.FirstName) as string;
                string lastName = participant.Contact.GetContactInformation(ContactInformationType.LastName) as string;
                string displayName = participant.Contact.GetContactInformation(ContactInformationType.DisplayName) as string;

                // Number sources in order: the AV endpoint URI if it has no '@', then the contact
                // URI if it has none. Only if both are addresses is the contact's endpoint list
                // searched, and only when its presence is one configured for it.
                if (uri.Contains(constAt_) == false)
                {
                    contactNumber = uri;
                }
                else if (contactUri.Contains(constAt_) == false)
                {
                    contactNumber = contactUri;
                }
                else
                {
                    ContactAvailability consolidatedState = ContactAvailability.None;
                    string contactActivityId = string.Empty;
                    object consolidatedStateObject = participant.Contact.GetContactInformation(ContactInformationType.Availability);

                    // Without availability information, the state stays None and the activity id
                    // stays empty before the check.
                    if (null != consolidatedStateObject)
                    {
                        consolidatedState = (ContactAvailability)consolidatedStateObject;
                        contactActivityId = participant.Contact.GetContactInformation(ContactInformationType.ActivityId) as string;
                    }

                    if (needsPhoneResolving(consolidatedState, contactActivityId))
                    {
                        contactNumber = resolvePhoneNumber(participant.Contact);
                    }
                }

                string resolvedContactNumber = contactNumber;
                // Parameters after the first ';' are cut: "TEL:+15551234;ext=9" becomes
                // "TEL:+15551234", then "+15551234" after lowering and removing "tel:". Because
                // idx must be above zero, a string starting with ';' is left uncut.
                int idx = contactNumber.IndexOf(";");
                if (idx > 0)
                {
                    resolvedContactNumber = contactNumber.Substring(0, idx);
                }

                // Lowering first lets "TEL:" as well as "tel:" be removed.
                resolvedContactNumber = resolvedContactNumber.ToLower().Replace("tel:", "");
                resolvedContactNumber = resolvedContactNumber.Replace("%23", "#");

                // Whitespace-only or empty results lead to an info Log record, and the call is
                // left running.
                if (!string.IsNullOrEmpty(resolvedContactNumber.Trim()))
                {
                    // End the whole conversation unless instant messaging is active
                    bool hangupError = false;
                    string errorText = string.Empty;
                    InstantMessageModality im = c.Modalities[ModalityTypes.InstantMessage] as InstantMessageModality;
                    ModalityState imState = ModalityState.Invalid;
                    if (im != null)
                    {
                        imState = im.State;
                    }
                    // An IM modality that is missing, invalid or disconnected counts as inactive,
                    // so the whole conversation is ended.
                    if (!isModalityActive(imState))
                    {
                        c.End();
                    }
                    else
                    {
                        // Otherwise end only the AV modality
                        try
                        {
                            // BeginDisconnect starts an asynchronous disconnect with no callback,
                            // so only exceptions raised by the call itself are caught here.
                            c.Modalities[ModalityTypes.AudioVideo].BeginDisconnect(ModalityDisconnectReason.None, null, null);
                        }
                        catch (Exception ex)
                        {
                            hangupError = true;
                            errorText = ex.Message;
                        }
                    }

                    LyncObserverData data = new LyncObserverData();
                    data.act = LyncObserverAction.Call;
                    data.number = resolvedContactNumber;
                    data.uri = contactUri;
                    data.firstName = firstName;
                    data.lastName = lastName;
                    data.displayName = displayName;
                    // The Call record is queued even when the hangup failed; the warning follows
                    // it, and a single Set covers both, so the consumer has to drain more than one
                    // item per wake.
                    sq_.Enqueue(data);
                    if (hangupError)
                    {
                        LyncObserverData data2 = new LyncObserverData();
                        data2.act = LyncObserverAction.Log;
                        data2.logtext = "Failed to close call: " + uri + " / " + contactUri + " error: " + errorText;
                        data2.loglevel = MessageType.MESSAGE_WARNING;
                        sq_.Enqueue(data2);
                    }
                    signal_.Set();

                }
                else
                {

                    LyncObserverData data = new LyncObserverData();
                    data.act = LyncObserverAction.Log;
                    data.logtext = "Failed to get number for call: " + uri + " / " + contactUri;
                    data.loglevel = MessageType.MESSAGE_INFO;
                    sq_.Enqueue(data);
                    signal_.Set();

                }
            }
        }

        /// <summary>
        /// Only Invalid and Disconnected count as inactive; every other state is active.
        /// </summary>
        private static bool isModalityActive(ModalityState state)
        {
            bool result = false;
            if (state == ModalityState.Invalid || state == ModalityState.Disconnected)
            {
                result = false;
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns true when the converted presence is in the configured list. AutomaticAway also
        /// matches when Away is listed. A conversion failure yields false, so no number is
        /// resolved.
        /// </summary>
        private bool needsPhoneResolving(ContactAvailability avail, string activityid)
        {
            bool result = false;
            try
            {
                Availability availability = LyncPresenceHelper.convertToAvailability(avail, activityid);
                if (callPresencesList_.Contains(availability) || (availability == Availability.AutomaticAway && callPresencesList_.Contains(Availability.Away)))
                {
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Scans the contact's endpoints for one whose URI is non-empty and has no '@'. It keeps
        /// the one with the smallest type value, using -1 as the marker for none picked yet. A
        /// WorkPhone pick stops the scan, even if a later endpoint has a smaller type. Any
        /// exception, such as a missing endpoint list, gives an error Log record and an empty
        /// result, which handleConversation then reports as an unresolved number.
        /// </summary>
        private string resolvePhoneNumber(Contact contact)
        {
            string result = string.Empty;
            try
            {
                ContactEndpointType endpointPriority = (ContactEndpointType)(-1);
                List<object> phones = contact.GetContactInformation(ContactInformationType.ContactEndpoints) as List<object>;
                for (int phoneindex = 0; phoneindex < phones.Count; phoneindex++)
                {
                    ContactEndpoint endpoint = phones[phoneindex] as ContactEndpoint;
                    if (!string.IsNullOrEmpty(endpoint.Uri))
                    {
                        if ((int)endpointPriority == -1 || (int)endpoint.Type < (int)endpointPriority)
                        {
                            if (endpoint.Uri.Contains(constAt_) == false)
                            {
                                endpointPriority = endpoint.Type;
                                result = endpoint.Uri;
                                if (endpointPriority == ContactEndpointType.WorkPhone)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LyncObserverData data = new LyncObserverData();
                data.act = LyncObserverAction.Log;
                data.logtext = "Failed to acquire phones for contact ex: " + ex.Message;
                data.loglevel = MessageType.MESSAGE_ERROR;
                sq_.Enqueue(data);
                signal_.Set();
            }
            return result;
        }
    }
}
