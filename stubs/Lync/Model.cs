// Stand-in for the Lync client SDK (Microsoft.Lync.Model), which NuGet does not serve and which
// drives the Lync client, a host program these machines lack. It does the client's work
// in-process, with only the members that LyncWrapper uses: the client is there while the `lync`
// process that LyncUser starts runs, and everything it knows comes from what LyncUser is told.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Lync.Model.Group;

namespace Microsoft.Lync.Model
{
    public enum ClientState
    {
        Invalid = -1,
        Uninitialized = 0,
        SignedOut = 1,
        SigningIn = 2,
        SignedIn = 3,
        SigningOut = 4,
    }

    public enum ContactAvailability
    {
        Invalid = -1,
        None = 0,
        Free = 3500,
        FreeIdle = 5000,
        Busy = 6500,
        BusyIdle = 7500,
        DoNotDisturb = 9500,
        TemporarilyAway = 12500,
        Away = 15500,
        Offline = 18500,
    }

    public enum ContactCalendarState
    {
        Unknown = -1,
        Free = 0,
        Tentative = 1,
        Busy = 2,
        OutOfOffice = 3,
        WorkingElsewhere = 4,
        StudyingBusy = 5,
    }

    public enum ContactEndpointType
    {
        Invalid = -1,
        WorkPhone = 0,
        MobilePhone = 1,
        HomePhone = 2,
        OtherPhone = 3,
        Lync = 4,
        VoiceMail = 5,
    }

    public enum ContactInformationType
    {
        Availability,
        Activity,
        ActivityId,
        DisplayName,
        FirstName,
        LastName,
        Email,
        ContactEndpoints,
        SelfMeetingCalendarState,
        NextMeetingCalendarState,
        NextMeetingTime,
        LocationName,
        LocationSubject,
    }

    public enum PublishableContactInformationType
    {
        Availability,
        ActivityId,
    }

    public enum ContactSubscriptionRefreshRate
    {
        Low,
        High,
    }

    public enum SearchProviders
    {
        Default,
    }

    [Flags]
    public enum SearchFields
    {
        EmailAddresses = 1,
    }

    public enum SearchOptions
    {
        Default,
    }

    public class ClientNotFoundException : Exception
    {
        public ClientNotFoundException() : base("The Lync client is not running.")
        {
        }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        internal ClientStateChangedEventArgs(ClientState oldState, ClientState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ClientState OldState { get; private set; }
        public ClientState NewState { get; private set; }
        /// <summary>
        /// This stub never sets StatusCode, so it always reads 0; the SDK's event args carry the
        /// status code of the state change.
        /// </summary>
        public int StatusCode { get; private set; }
    }

    public class SignInDelayedEventArgs : EventArgs
    {
        public int StatusCode { get; private set; }
        public TimeSpan EstimatedStartDelay { get; private set; }
    }

    public class CredentialRequestedEventArgs : EventArgs
    {
        public string Type { get; private set; }
        public string UserName { get; private set; }
    }

    public class ContactInformationChangedEventArgs : EventArgs
    {
        internal ContactInformationChangedEventArgs(IList<ContactInformationType> changed)
        {
            ChangedContactInformation = new ReadOnlyCollection<ContactInformationType>(changed);
        }

        public ReadOnlyCollection<ContactInformationType> ChangedContactInformation { get; private set; }
    }

    public class UriChangedEventArgs : EventArgs
    {
        internal UriChangedEventArgs(string oldUri, string newUri)
        {
            OldUri = oldUri;
            NewUri = newUri;
        }

        public string OldUri { get; private set; }
        public string NewUri { get; private set; }
    }

    public class ContactEndpoint
    {
        internal ContactEndpoint(ContactEndpointType type, string uri)
        {
            Type = type;
            Uri = uri;
        }

        public ContactEndpointType Type { get; private set; }
        public string Uri { get; private set; }
    }

    /// <summary>
    /// The client of one run of the `lync` process: signed in when it starts, Invalid once the
    /// process has ended.
    /// </summary>
    public class LyncClient
    {
        private readonly Process m_Process;
        private ClientState m_State = ClientState.SignedIn;

        internal LyncClient(Process process, Contact self)
        {
            m_Process = process;
            Self = new Self(self);
            ContactManager = new ContactManager();
        }

        /// <summary>
        /// The client of the `lync` process started last.
        /// </summary>
        internal static LyncClient Running { get; set; }

        internal Process Process
        {
            get { return m_Process; }
        }

        /// <summary>
        /// The client started last while its process runs, otherwise null.
        /// </summary>
        internal static LyncClient runningClient()
        {
            LyncClient client = Running;
            return client != null && !client.m_Process.HasExited ? client : null;
        }

        public static LyncClient GetClient(bool sideBySide)
        {
            LyncClient client = runningClient();
            if (client == null)
            {
                throw new ClientNotFoundException();
            }
            return client;
        }

        public ClientState State
        {
            get { return m_Process.HasExited ? ClientState.Invalid : m_State; }
        }

        public Self Self { get; private set; }

        public ContactManager ContactManager { get; private set; }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;
#pragma warning disable 67 // the stand-in signs in without delay or credentials
        public event EventHandler<SignInDelayedEventArgs> SignInDelayed;
        public event EventHandler<CredentialRequestedEventArgs> CredentialRequested;
#pragma warning restore 67

        internal void changeState(ClientState newState)
        {
            ClientState oldState = State;
            if (oldState == newState || oldState == ClientState.Invalid)
            {
                throw new InvalidOperationException("The client is " + oldState + ".");
            }
            m_State = newState;
            EventHandler<ClientStateChangedEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new ClientStateChangedEventArgs(oldState, newState));
            }
        }
    }

    public class Self
    {
        internal Self(Contact contact)
        {
            Contact = contact;
        }

        public Contact Contact { get; private set; }

        /// <summary>
        /// Applies what is published at once: an availability published without an activity id
        /// clears the activity id.
        /// </summary>
        public IAsyncResult BeginPublishContactInformation(IEnumerable<KeyValuePair<PublishableContactInformationType, object>> values, AsyncCallback callback, object state)
        {
            Dictionary<ContactInformationType, object> changes = new Dictionary<ContactInformationType, object>();
            foreach (KeyValuePair<PublishableContactInformationType, object> value in values)
            {
                if (value.Key == PublishableContactInformationType.Availability)
                {
                    changes[ContactInformationType.Availability] = (ContactAvailability)Convert.ToInt32(value.Value);
                    if (!changes.ContainsKey(ContactInformationType.ActivityId))
                    {
                        changes[ContactInformationType.ActivityId] = null;
                    }
                }
                else
                {
                    changes[ContactInformationType.ActivityId] = value.Value;
                }
            }
            Contact.update(changes);
            // The publish is applied and the callback runs on the calling thread before this
            // method returns. In the SDK the request goes to the Lync client and completes later.
            return completed<object>(null, callback, state);
        }

        public void EndPublishContactInformation(IAsyncResult result)
        {
            ((Task)result).Wait();
        }

        internal static IAsyncResult completed<T>(T value, AsyncCallback callback, object state)
        {
            TaskCompletionSource<T> source = new TaskCompletionSource<T>(state);
            source.SetResult(value);
            if (callback != null)
            {
                callback(source.Task);
            }
            return source.Task;
        }
    }

    public class Contact
    {
        private readonly Dictionary<ContactInformationType, object> m_Information;
        internal readonly List<Group.Group> Groups = new List<Group.Group>();

        internal Contact(string uri, Dictionary<ContactInformationType, object> information)
        {
            Uri = uri;
            m_Information = information;
        }

        public string Uri { get; private set; }

        public event EventHandler<ContactInformationChangedEventArgs> ContactInformationChanged;
        public event EventHandler<UriChangedEventArgs> UriChanged;

        public object GetContactInformation(ContactInformationType type)
        {
            lock (m_Information)
            {
                object value;
                return m_Information.TryGetValue(type, out value) ? value : null;
            }
        }

        public GroupCollection CustomGroups
        {
            get
            {
                lock (Groups)
                {
                    return new GroupCollection(Groups.ToList());
                }
            }
        }

        /// <summary>
        /// Sets the values given and raises ContactInformationChanged with those that changed.
        /// </summary>
        internal void update(IDictionary<ContactInformationType, object> values)
        {
            List<ContactInformationType> changed = new List<ContactInformationType>();
            lock (m_Information)
            {
                foreach (KeyValuePair<ContactInformationType, object> value in values)
                {
                    if (!Equals(GetContactInformation(value.Key), value.Value))
                    {
                        m_Information[value.Key] = value.Value;
                        changed.Add(value.Key);
                    }
                }
            }
            EventHandler<ContactInformationChangedEventArgs> handler = ContactInformationChanged;
            if (changed.Count > 0 && handler != null)
            {
                handler(this, new ContactInformationChangedEventArgs(changed));
            }
        }

        internal void changeUri(string newUri)
        {
            string oldUri = Uri;
            Uri = newUri;
            EventHandler<UriChangedEventArgs> handler = UriChanged;
            if (handler != null)
            {
                handler(this, new UriChangedEventArgs(oldUri, newUri));
            }
        }
    }

    /// <summary>
    /// The stand-in keeps every contact's information current, so a subscription has nothing to
    /// refresh.
    /// </summary>
    public class ContactSubscription
    {
        public void AddContact(Contact contact)
        {
        }

        public void Subscribe(ContactSubscriptionRefreshRate refreshRate, IEnumerable<ContactInformationType> informationTypes)
        {
        }

        public void Unsubscribe()
        {
        }
    }

    public class SearchResults
    {
        internal SearchResults(IList<Contact> contacts)
        {
            Contacts = new ReadOnlyCollection<Contact>(contacts);
        }

        public ReadOnlyCollection<Contact> Contacts { get; private set; }
    }

    public class ContactManager
    {
        internal readonly List<Group.Group> GroupList = new List<Group.Group>();

        /// <summary>
        /// Every contact the client knows, by SIP URI: those in groups and those taken out of them.
        /// </summary>
        internal readonly Dictionary<string, Contact> Known = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);

        public GroupCollection Groups
        {
            get
            {
                lock (GroupList)
                {
                    return new GroupCollection(GroupList.ToList());
                }
            }
        }

        public event EventHandler<GroupCollectionChangedEventArgs> GroupAdded;

        public ContactSubscription CreateSubscription()
        {
            return new ContactSubscription();
        }

        public IAsyncResult BeginSearch(string searchString, SearchProviders providers, SearchFields searchFields, SearchOptions searchOptions, uint maxResults, AsyncCallback callback, object state)
        {
            List<Contact> found;
            lock (GroupList)
            {
                found = Known.Values
                    .Where(c => (searchFields & SearchFields.EmailAddresses) != 0
                        && ((string)c.GetContactInformation(ContactInformationType.Email)).IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take((int)maxResults).ToList();
            }
            // The search finishes before BeginSearch returns and looks only at the Email value of
            // the contacts in Known; providers and searchOptions are ignored. The SDK's search
            // goes through the Lync client and completes later.
            return Self.completed(new SearchResults(found), callback, state);
        }

        public SearchResults EndSearch(IAsyncResult result)
        {
            return ((Task<SearchResults>)result).Result;
        }

        internal Group.Group group(string name)
        {
            Group.Group group;
            lock (GroupList)
            {
                group = GroupList.FirstOrDefault(g => g.Name == name);
                if (group != null)
                {
                    return group;
                }
                group = new Group.Group(name);
                GroupList.Add(group);
            }
            EventHandler<GroupCollectionChangedEventArgs> handler = GroupAdded;
            if (handler != null)
            {
                handler(this, new GroupCollectionChangedEventArgs(group));
            }
            return group;
        }
    }
}
