// Stand-in for the groups of the Lync client SDK (Microsoft.Lync.Model.Group): see Model.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Lync.Model.Group
{
    public class GroupMemberChangedEventArgs : EventArgs
    {
        internal GroupMemberChangedEventArgs(Contact contact)
        {
            Contact = contact;
        }

        public Contact Contact { get; private set; }
    }

    public class GroupCollectionChangedEventArgs : EventArgs
    {
        internal GroupCollectionChangedEventArgs(Group group)
        {
            Group = group;
        }

        public Group Group { get; private set; }
    }

    public class GroupCollection : ReadOnlyCollection<Group>
    {
        internal GroupCollection(IList<Group> groups) : base(groups)
        {
        }
    }

    /// <summary>
    /// A custom group of the contact list. A contact added or removed updates the contact's groups
    /// before the event is raised.
    /// </summary>
    public class Group : IEnumerable<Contact>
    {
        private readonly List<Contact> m_Contacts = new List<Contact>();

        /// <summary>
        /// Only a name is kept; the Lync SDK's Group also has members such as Id and Type, and
        /// changes its contacts through BeginAddContact and BeginRemoveContact, which this stub
        /// lacks.
        /// </summary>
        internal Group(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public event EventHandler<GroupMemberChangedEventArgs> ContactAdded;
        public event EventHandler<GroupMemberChangedEventArgs> ContactRemoved;

        public IEnumerator<Contact> GetEnumerator()
        {
            lock (m_Contacts)
            {
                return m_Contacts.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void add(Contact contact)
        {
            lock (m_Contacts)
            {
                if (m_Contacts.Contains(contact))
                {
                    throw new ArgumentException(contact.Uri + " is in " + Name + " already.");
                }
                m_Contacts.Add(contact);
                lock (contact.Groups)
                {
                    contact.Groups.Add(this);
                }
            }
            raise(ContactAdded, contact);
        }

        internal void remove(Contact contact)
        {
            lock (m_Contacts)
            {
                if (!m_Contacts.Remove(contact))
                {
                    throw new ArgumentException(contact.Uri + " is not in " + Name + ".");
                }
                lock (contact.Groups)
                {
                    contact.Groups.Remove(this);
                }
            }
            raise(ContactRemoved, contact);
        }

        private void raise(EventHandler<GroupMemberChangedEventArgs> handler, Contact contact)
        {
            if (handler != null)
            {
                handler(this, new GroupMemberChangedEventArgs(contact));
            }
        }
    }
}
