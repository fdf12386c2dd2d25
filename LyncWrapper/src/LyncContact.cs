/*
 * Copies one Lync contact's display name, first name, last name, email and URI into strings when
 * it is constructed, and turns its phone-like endpoints into plain numbers grouped by endpoint
 * type. The constructor does all the work. It reads each information value through ToString() and
 * calls populateNumbers last, because that method logs m_DisplayName, which must already be set.
 * After that the getters only hand back what was stored.
 */
namespace LyncWrapper
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Lync.Model;
    using Microsoft.Lync.Model.Group;

    /// <summary>
    /// The class is just holder of contact information of lync component.
    /// </summary>
    public class LyncContact
    {
        /// <summary>
        /// This dictionary holds type of number as key and List of numbers of that type as value -->[work][mobile,1,work,2]
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> m_Numbers = new Dictionary<string, Dictionary<int, string>>();

        public LyncContact(Contact contact)
        {
            this.m_DisplayName = contact.GetContactInformation(ContactInformationType.DisplayName).ToString();
            this.m_FirstName = contact.GetContactInformation(ContactInformationType.FirstName).ToString();
            this.m_LastName = contact.GetContactInformation(ContactInformationType.LastName).ToString();
            this.m_EmailId = contact.GetContactInformation(ContactInformationType.Email).ToString();
            this.m_Uri = contact.Uri.ToString();
            // The ContactEndpoints value is cast to List<Object>, and each element is then cast to
            // ContactEndpoint in the loop, so any other shape throws out of the constructor.
            populateNumbers((List<Object>)contact.GetContactInformation(ContactInformationType.ContactEndpoints));
        }

        private void populateNumbers(List<Object> telephoneNumber)
        {
            LyncLogger.logMessage("populateNumbers for: " + m_DisplayName, MessageType.MESSAGE_DEBUG);
            foreach (ContactEndpoint p in telephoneNumber)
            {
                // Invalid, Lync and voice mail endpoints are no numbers to call, and are skipped.
                if (p.Type != ContactEndpointType.Invalid && p.Type != ContactEndpointType.Lync && p.Type != ContactEndpointType.VoiceMail)
                {
                    // The endpoint type's enum name becomes the outer dictionary key, so all
                    // numbers of one type share a single inner map.
                    String type = p.Type.ToString();
                    String telephoneNumber1 = p.Uri.ToString();
                    LyncLogger.logMessage("Contact end point type " + type + ", EndPoint: " + telephoneNumber1, MessageType.MESSAGE_TRACE);

                    // Endpoints whose URI holds "@" are address-like rather than dialable, and are
                    // dropped.
                    if (!telephoneNumber1.Contains("@"))
                    {
                        int semicolonIdx = telephoneNumber1.IndexOf(";");
                        // The check is > 0, so a semicolon at index 0 cuts nothing. Example:
                        // "tel:+100;ext=5" becomes "tel:+100" here and "+100" after the next line.
                        if (semicolonIdx > 0)
                        {
                            telephoneNumber1 = telephoneNumber1.Substring(0, semicolonIdx);
                        }
                        // Lower-casing first lets "TEL:" be stripped as well, and every "tel:"
                        // occurrence is removed.
                        telephoneNumber1 = telephoneNumber1.ToLower().Replace("tel:", "");
                        telephoneNumber1 = telephoneNumber1.Replace("%23", "#");
                        LyncLogger.logMessage(" Original number -> " + p.Uri.ToString() + " Converted number :" + telephoneNumber1, MessageType.MESSAGE_TRACE);
                        // A URI that was only "tel:" reduces to "" and is not stored.
                        if (telephoneNumber1 != "")
                        {
                            if (!m_Numbers.ContainsKey(type))
                            {
                                // If given type is not there then create new entry.
                                Dictionary<int, String> TypeNumbers = new Dictionary<int, string>();
                                // The first number of a type always gets key 1.
                                TypeNumbers.Add(1, telephoneNumber1);
                                m_Numbers.Add(type, TypeNumbers);
                            }
                            else
                            {
                                // if given type is there any old entry that's why index will start from 2.
                                int index = m_Numbers[type].Keys.Count;
                                index = (index + 1);
                                m_Numbers[type].Add(index, telephoneNumber1);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These private properties are set only in the constructor.
        /// </summary>
        private string m_FirstName { get; set; }

        private string m_LastName { get; set; }

        private string m_EmailId { get; set; }

        private string m_DisplayName { get; set; }

        private string m_Uri { get; set; }

        public string getDisplayName()
        {
            return m_DisplayName;
        }

        /// <summary>
        /// This returns the field itself rather than a copy, so a caller's changes alter this
        /// contact's numbers.
        /// </summary>
        public Dictionary<string, Dictionary<int, string>> getNumbers()
        {
            return m_Numbers;
        }

        public string getEmail()
        {
            return m_EmailId;
        }

        public string getFirstName()
        {
            return this.m_FirstName;
        }

        public string getLastName()
        {
            return this.m_LastName;
        }

        public string getUri()
        {
            return this.m_Uri;
        }
    }
}
