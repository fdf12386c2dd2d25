namespace LyncWrapper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Lync.Model;
    using Microsoft.Lync.Model.Group;

    /// <summary>
    /// Contact container is caching the contacts and subscribing on for the changes on contacts . Any change in contact will update in the cache.
    /// </summary>
    public class LyncContactContainer
    {
        /// <summary>
        /// Contact container is taking values from lync contact manager 
        /// </summary>
        private ContactManager m_contactMgr = null;

        /// <summary>
        /// Subscribes for events happend on the contact
        /// </summary>
        private ContactSubscription m_ContactSubscription;

        /// <summary>
        /// This dictionary is just holding the contact display name on key and collection of uris as value --> [IND_xyz -> X.IND_xyz,abc.IND_xyz]
        /// </summary>
        public Dictionary<string, List<String>> m_dispNameToUrisMap = new Dictionary<String, List<String>>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// This dictionary holds the contacts whose key is uri and value is lync Contact
        /// </summary>
        private Dictionary<string, LyncContact> m_uriToContactMap = new Dictionary<string, LyncContact>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Hold to initialized status of the contact container
        /// </summary>
        private bool m_ContactContainerInitialized = false;

        /// <summary>
        /// the max results to fetch when searching the contact container for any contact
        /// </summary>
        private const int MAX_RESULTS = 100;

        /// <summary>
        /// These are the Contact information types to obtain the contact endpoint and display name information
        /// By default, the Contact object caches information objects after the first request and does not refresh the objects unless requested
        /// </summary>
        private ContactInformationType[] m_ContactInformationTypes = new ContactInformationType[]
         {
              ContactInformationType.ContactEndpoints,
              ContactInformationType.DisplayName
         };

        /// <summary>
        /// To Lock the contact container.
        /// </summary>
        private object m_LockObject = new object();

        /// <summary>
        /// A container does nothing until initialize is called with a ContactManager.
        /// </summary>
        public LyncContactContainer()
        {
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread and swallows every exception so that a
        /// failing uninitialize cannot end the process.
        /// </summary>
        ~LyncContactContainer()
        {
            try
            {
                uninitialize();
            }
            catch (Exception)
            {
                // No Logging because LyncLogger has been uninitialized
            }
        }

        /// <summary>
        /// The maps are cleared and the groups re-added under the lock, so a reader never sees a
        /// partly filled cache.
        /// </summary>
        private void refreshCache()
        {
            lock (m_LockObject)
            {
                m_dispNameToUrisMap.Clear();
                m_uriToContactMap.Clear();
                foreach (Group group in m_contactMgr.Groups)
                {
                    addContactsFromGroup(group);
                }
            }
        }

        /// <summary>
        /// This method initialize the contact container using contact manager and add group and contacts to cache.
        /// </summary>
        /// <param name="contactManager"></param>
        public void initialize(ContactManager contactManager)
        {
            // The manager is stored before the null check, so passing null also clears it and
            // makes SearchForGroupOrContact report "not signed in".
            m_contactMgr = contactManager;
            try
            {
                if (m_contactMgr != null)
                {
                    LyncLogger.logMessage("Contact container initializing", MessageType.MESSAGE_INFO);
                    // The subscription has to exist before refreshCache, because addContactToCache
                    // adds each contact to it.
                    m_ContactSubscription = m_contactMgr.CreateSubscription();
                    // Groups added after this point get ContactAdded and ContactRemoved handlers
                    // in ContactManager_GroupAdded, groups present now here; the handlers are
                    // removed first, so a group is not handled twice when the client signs in
                    // again.
                    m_contactMgr.GroupAdded += new EventHandler<GroupCollectionChangedEventArgs>(ContactManager_GroupAdded);
                    foreach (Group group in m_contactMgr.Groups)
                    {
                        group.ContactAdded -= new EventHandler<GroupMemberChangedEventArgs>(Group_ContactAdded);
                        group.ContactAdded += new EventHandler<GroupMemberChangedEventArgs>(Group_ContactAdded);
                        group.ContactRemoved -= new EventHandler<GroupMemberChangedEventArgs>(Group_ContactRemoved);
                        group.ContactRemoved += new EventHandler<GroupMemberChangedEventArgs>(Group_ContactRemoved);
                    }
                    refreshCache();
                    m_ContactSubscription.Subscribe(ContactSubscriptionRefreshRate.High, m_ContactInformationTypes);
                    LyncLogger.logMessage("Total number of contacts in the container is : " + m_uriToContactMap.Count, MessageType.MESSAGE_INFO);
                    displayAllContactsDisplayName();
                    // The flag is set last, so if anything above throws, uninitialize does nothing
                    // and the subscription is not released.
                    m_ContactContainerInitialized = true;
                }
            }
            catch (Exception ex)
            {
                LyncLogger.logMessage("Exception while adding group/contacts to cache : " + ex.Message + "\n" + ex.StackTrace, MessageType.MESSAGE_FATAL);
            }
        }

        /// <summary>
        /// This method Un-Initialize the contact container.
        /// </summary>
        public void uninitialize()
        {
            // Calling this twice, or before a successful initialize, does nothing.
            if (m_ContactContainerInitialized)
            {
                lock (m_LockObject)
                {

                    LyncLogger.logMessage("Contact container un-initializing", MessageType.MESSAGE_INFO);
                    m_ContactContainerInitialized = false;
                    m_dispNameToUrisMap.Clear();
                    m_uriToContactMap.Clear();
                    // Event handlers attached to contacts and groups are not detached here, so
                    // they can still fire into the emptied maps.
                    m_ContactSubscription.Unsubscribe();
                    m_contactMgr = null;
                }
            }

        }

        /// <summary>
        /// Given display name, check for the uri lists
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns></returns>
        public bool hasGiveDisplayName(String displayName)
        {
            lock (m_LockObject)
            {
                return m_dispNameToUrisMap.ContainsKey(displayName);
            }

        }

        /// <summary>
        /// This method is adding synchronously the group and contacts present in the group to container cache memory of container
        /// </summary>
        /// <param name="group"></param>
        private void addContactsFromGroup(Group group)
        {
            // Null entries in a group are skipped.
            foreach (Contact contact in group)
            {
                if (contact != null)
                {
                    addContactToCache(contact);
                }
            }
        }
        /// <summary>
        /// This method removes the contact from the cache memory.
        /// </summary>
        /// <param name="contactUri"></param>
        private void removeContactUri(String contactUri)
        {
            lock (m_LockObject)
            {
                // A null URI throws here, because Trim is called on it.
                if (contactUri.Trim() != "")
                {
                    LyncLogger.logMessage("removeContactUri  " + contactUri, MessageType.MESSAGE_DEBUG);
                    if (m_uriToContactMap.ContainsKey(contactUri))
                    {
                        String displayName = m_uriToContactMap[contactUri].getDisplayName();
                        if (m_dispNameToUrisMap.ContainsKey(displayName))
                        {
                            // An emptied URI list is dropped with its display name, so
                            // hasGiveDisplayName returns false for a name with no contacts.
                            m_dispNameToUrisMap[displayName].Remove(contactUri);
                            if (m_dispNameToUrisMap[displayName].Count == 0)
                            {
                                m_dispNameToUrisMap.Remove(displayName);
                            }
                        }
                        m_uriToContactMap.Remove(contactUri);
                    }
                }
            }
            return;
        }


        /// <summary>
        /// Add the new contact to cache memory
        /// </summary>
        /// <param name="contactToBeAdded"></param>
        private void addContactToCache(Contact contactToBeAdded)
        {
            lock (m_LockObject)
            {
                try
                {
                    LyncLogger.logMessage("Trying to add contact to cache", MessageType.MESSAGE_TRACE);
                    // Removing each handler before adding it keeps a contact from being handled
                    // twice when it is re-added on a rename or URI change.
                    contactToBeAdded.ContactInformationChanged -= new EventHandler<ContactInformationChangedEventArgs>(Contact_ContactInformationChanged);
                    contactToBeAdded.ContactInformationChanged += new EventHandler<ContactInformationChangedEventArgs>(Contact_ContactInformationChanged);
                    contactToBeAdded.UriChanged -= new EventHandler<UriChangedEventArgs>(Contact_UriChanged);
                    contactToBeAdded.UriChanged += new EventHandler<UriChangedEventArgs>(Contact_UriChanged);
                    // Add the contact to subscription
                    m_ContactSubscription.AddContact(contactToBeAdded);
                    // Add to the uri to contact map
                    String uri = contactToBeAdded.Uri;
                    if (uri.Trim() != "")
                    {
                        // Any earlier entry for this URI is removed first; otherwise
                        // Dictionary.Add would throw on re-add.
                        removeContactUri(uri);
                        m_uriToContactMap.Add(uri, new LyncContact(contactToBeAdded));
                        // The display name is read again from the SDK rather than taken from the
                        // new LyncContact.
                        String displayName = contactToBeAdded.GetContactInformation(ContactInformationType.DisplayName).ToString();
                        if (!m_dispNameToUrisMap.ContainsKey(displayName))
                        {
                            m_dispNameToUrisMap[displayName] = new List<string>();
                        }
                        m_dispNameToUrisMap[displayName].Add(uri);
                        LyncLogger.logMessage("Contact added with URI :" + uri, MessageType.MESSAGE_DEBUG);

                    }
                    else
                    {
                        LyncLogger.logMessage("Contact not added as it doesn't contain URI", MessageType.MESSAGE_DEBUG);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so one bad contact does not stop a group
                    // from loading.
                    LyncLogger.logMessage("Exception when adding the contact to container : " + ex.Message + "\n" + ex.StackTrace, MessageType.MESSAGE_FATAL);
                }
            }
        }

        /// <summary>
        /// This re-enters addContactToCache, which takes the same lock again; Monitor locks are
        /// reentrant, so this does not deadlock.
        /// </summary>
        private void Contact_UriChanged(Object sender, UriChangedEventArgs e)
        {
            lock (m_LockObject)
            {
                try
                {
                    if (e.NewUri != e.OldUri)
                    {
                        LyncLogger.logMessage("Uri Changed event caught", MessageType.MESSAGE_TRACE);
                        Contact contact = (Contact)sender;
                        removeContactUri(e.OldUri);
                        addContactToCache(contact);
                    }
                }
                catch (Exception ex)
                {
                    LyncLogger.logMessage("Exception when updating the contact container : " + ex.Message + "\n" + ex.StackTrace, MessageType.MESSAGE_FATAL);
                }
            }
        }

        public String getContactDisplayNameMatchingFromText(String textWithDisplayName)
        {
            String foundDisplayName = "";

            lock (m_LockObject)
            {
                foreach (String matchCheckDisplayName in m_dispNameToUrisMap.Keys)
                {
                    // The match works both ways: the text holds the name or the name holds the
                    // text. The first hit in dictionary order wins, and an empty text matches any
                    // name.
                    if (textWithDisplayName.Contains(matchCheckDisplayName) || matchCheckDisplayName.Contains(textWithDisplayName))
                    {
                        foundDisplayName = matchCheckDisplayName;
                        break;
                    }
                }
            }
            LyncLogger.logMessage("getContactDisplayNameMatchingFromText Given text with display names" + textWithDisplayName + "      DisplayName: " + foundDisplayName, MessageType.MESSAGE_DEBUG);
            return foundDisplayName;

        }
        /// <summary>
        /// Based on display name this method returns all contact objects available in container memory
        /// </summary>
        /// <param name="dispName"></param>
        /// <returns></returns>
        public List<LyncContact> getContactsForGivenDisplayName(String dispName)
        {
            List<LyncContact> foundContacts = new List<LyncContact>();
            lock (m_LockObject)
            {
                if (m_dispNameToUrisMap.ContainsKey(dispName))
                {
                    foreach (String uri in m_dispNameToUrisMap[dispName])
                    {
                        // URIs in the name index can point to entries already gone from the
                        // contact map, so each one is checked.
                        if (m_uriToContactMap.ContainsKey(uri))
                        {
                            foundContacts.Add(m_uriToContactMap[uri]);
                        }
                    }
                }
            }
            LyncLogger.logMessage("getContactsForGivenDisplayName found contacts " + foundContacts.Count + " for given display name : " + dispName, MessageType.MESSAGE_DEBUG);
            return foundContacts;
        }

        /// <summary>
        /// This method print the display name of contacts while setting-up.
        /// </summary>
        private void displayAllContactsDisplayName()
        {
            foreach (KeyValuePair<string, List<string>> entry in m_dispNameToUrisMap)
            {
                LyncLogger.logMessage("Cache vals: " + entry.Key + " Uri: " + String.Join(", ", entry.Value), MessageType.MESSAGE_TRACE);
            }
        }


        private void Group_ContactRemoved(object sender, GroupMemberChangedEventArgs data)
        {
            lock (m_LockObject)
            {
                LyncLogger.logMessage("Contact removed from group with display name : " + data.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString(), MessageType.MESSAGE_TRACE);
                // The contact is dropped only when it belongs to no custom group, because it may
                // still be listed elsewhere.
                if (data.Contact.CustomGroups.Count == 0)
                {
                    data.Contact.ContactInformationChanged -= new EventHandler<ContactInformationChangedEventArgs>(Contact_ContactInformationChanged);
                    data.Contact.UriChanged -= new EventHandler<UriChangedEventArgs>(Contact_UriChanged);
                    removeContactUri(data.Contact.Uri);
                }
            }
        }
        /// <summary>
        /// New group is added.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        private void ContactManager_GroupAdded(object sender, GroupCollectionChangedEventArgs data)
        {
            LyncLogger.logMessage("New group added", MessageType.MESSAGE_TRACE);
            data.Group.ContactAdded += new EventHandler<GroupMemberChangedEventArgs>(Group_ContactAdded);
            data.Group.ContactRemoved += new EventHandler<GroupMemberChangedEventArgs>(Group_ContactRemoved);
        }

        /// <summary>
        /// New contact is added.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        private void Group_ContactAdded(object sender, GroupMemberChangedEventArgs data)
        {
            lock (m_LockObject)
            {
                LyncLogger.logMessage("New contact added with display name : " + data.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString(), MessageType.MESSAGE_TRACE);
                addContactToCache(data.Contact);
            }
        }

        /// <summary>
        /// Check if contact is moved between two groups. or move from groups to other groups
        /// (if contact moved to offline/other groups then remove that contact.)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Contact_ContactInformationChanged(Object sender, ContactInformationChangedEventArgs e)
        {
            lock (m_LockObject)
            {
                // A display-name change takes priority: re-adding the contact updates the name
                // index and takes the endpoints anew as well.
                if (e.ChangedContactInformation.Any(x => x == ContactInformationType.DisplayName))//Bug 31088: Privileged BTN voice mail in the contact does no tupdate with network client
                {
                    Contact_ChangeInDisplayName((Contact)sender);
                }
                else if (e.ChangedContactInformation.Any(x => x == ContactInformationType.ContactEndpoints))
                {
                    Contact_EndPointChanged((Contact)sender);
                }
            }
        }

        /// <summary>
        /// Added end point number for the contact which is already in the cache memory
        /// </summary>
        /// <param name="changedContact"></param>
        private void Contact_EndPointChanged(Contact changedContact)
        {
            LyncLogger.logMessage("Contact_EndPointChanged  " + changedContact.Uri, MessageType.MESSAGE_TRACE);
            lock (m_LockObject)
            {
                String uri = changedContact.Uri;
                if (m_uriToContactMap.ContainsKey(uri))
                {
                    // Only the contact map is replaced here; the display-name index keeps the old
                    // name.
                    m_uriToContactMap.Remove(uri);
                }
                m_uriToContactMap.Add(uri, new LyncContact(changedContact));
            }
        }

        /// <summary>
        /// if displayname is modified then update the cache
        /// </summary>
        /// <param name="changedContact"></param>
        private void Contact_ChangeInDisplayName(Contact changedContact)
        {
            LyncLogger.logMessage("Contact_ChangeInDisplayName  " + changedContact.Uri, MessageType.MESSAGE_TRACE);
            lock (m_LockObject)
            {
                addContactToCache(changedContact);
            }
        }

        /// <summary>
        /// This method search the contact container in lync client for particular display name.
        /// </summary>
        /// <param name="searchName"></param>
        /// <returns></returns>
        public List<LyncContact> SearchForGroupOrContact(string searchName)
        {
            List<LyncContact> lyncContacts = new List<LyncContact>();
            try
            {
                if (m_contactMgr != null)
                {
                    lock (m_LockObject)
                    {
                        LyncLogger.logMessage("Search with display name : " + searchName, MessageType.MESSAGE_DEBUG);
                        object[] EndSearchparam = { m_contactMgr, searchName };
                        // The search runs synchronously under the lock, so it blocks every other
                        // cache operation until the SDK answers. Only email addresses are
                        // searched, up to MAX_RESULTS.
                        SearchResults searchresults = m_contactMgr.EndSearch(m_contactMgr.BeginSearch(searchName,
                            SearchProviders.Default, SearchFields.EmailAddresses, SearchOptions.Default, MAX_RESULTS, null, EndSearchparam));
                        if (searchresults.Contacts.Count > 0)
                        {
                            LyncLogger.logMessage(searchresults.Contacts.Count.ToString() + " found", MessageType.MESSAGE_DEBUG);
                            Contact lastContact = null;
                            HashSet<string> seenUris = new HashSet<string>();
                            foreach (Contact contact in searchresults.Contacts)
                            {
                                // A URI seen before in the results is skipped, wherever it stood.
                                if (lastContact == null || (!seenUris.Contains(contact.Uri) && contact.Uri != ""))
                                {
                                    // Only exact, case-sensitive display-name matches are kept.
                                    if (contact.GetContactInformation(ContactInformationType.DisplayName).ToString() == searchName)
                                    {
                                        LyncLogger.logMessage("New contact [" + contact.Uri + "] getting added with display name : " + searchName, MessageType.MESSAGE_DEBUG);
                                        lyncContacts.Add(new LyncWrapper.LyncContact(contact));
                                    }
                                }
                                lastContact = contact;
                                seenUris.Add(contact.Uri);
                            }
                        }
                        else
                        {
                            LyncLogger.logMessage("No contact found ", MessageType.MESSAGE_DEBUG);
                        }
                    }
                }
                else// Bug 26538 - [WPF 3.2.1 RC4 (221.945)] refreshContactsFromContactGroup: Stop refreshing contacts due to client not signed in.
                {
                    LyncLogger.logMessage("SearchForGroupOrContact: Client not signed in ", MessageType.MESSAGE_WARNING);
                }

            }
            catch (Exception ex)
            {
                LyncLogger.logMessage("exception when searching the contacts :    " + ex.Message + "\n" + ex.StackTrace, MessageType.MESSAGE_FATAL);
            }
            // When the directory finds nothing, the whole cache is rebuilt and searched by exact
            // name, which is slow for large contact lists.
            if (lyncContacts.Count == 0 && m_contactMgr != null)
            {
                refreshCache();
                return getContactsForGivenDisplayName(searchName);
            }
            return lyncContacts;
        }
    }

}
