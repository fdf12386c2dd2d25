// Part of the Lync client stand-in (see Model.cs): what the Lync user does. The example hands it
// the words after "lync ", and the tests call it the same way; README lists the commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Lync.Model;

namespace Stubs
{
    public static class LyncUser
    {
        private static readonly List<string> s_CustomMenuItems = new List<string>();
        private static LyncWindows s_Windows;

        /// <summary>
        /// An item that a product's setup adds to Lync's contact menus; Lync shows it with "»".
        /// </summary>
        public static void RegisterCustomMenuItem(string name)
        {
            s_CustomMenuItems.Add(name + " »");
        }

        /// <summary>
        /// Runs one command; a command that can't be done throws ArgumentException or
        /// InvalidOperationException, and changes nothing.
        /// </summary>
        public static void Run(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "start":
                    start();
                    break;
                case "stop":
                    Process process = client().Process;
                    process.Kill();
                    process.WaitForExit();
                    s_Windows.close();
                    break;
                case "signout":
                    client().changeState(ClientState.SignedOut);
                    break;
                case "signin":
                    client().changeState(ClientState.SignedIn);
                    break;
                case "presence":
                    string[] presence = rest.Split(new[] { ' ' }, 2);
                    client().Self.Contact.update(new Dictionary<ContactInformationType, object>
                    {
                        { ContactInformationType.Availability, parse<ContactAvailability>(presence[0]) },
                        { ContactInformationType.ActivityId, presence.Length > 1 ? presence[1] : null },
                    });
                    break;
                case "calendar":
                    calendar(fields(rest));
                    break;
                case "contact":
                    string[] action = rest.Split(new[] { ' ' }, 2);
                    contact(action[0], fields(action.Length > 1 ? action[1] : ""));
                    break;
                case "menu":
                    string[] source = rest.Split(new[] { ' ' }, 2);
                    if (source.Length < 2 || (source[0] != "list" && source[0] != "conversation"))
                    {
                        throw new ArgumentException("Use: menu list <display name> or menu conversation <name>");
                    }
                    client();
                    s_Windows.openMenu(source[0] == "list", source[1], s_CustomMenuItems);
                    break;
                case "hover":
                    client();
                    s_Windows.hover(rest);
                    break;
                case "click":
                    client();
                    s_Windows.click(rest);
                    break;
                default:
                    throw new ArgumentException("Unknown lync command: " + words[0]);
            }
        }

        private static LyncClient client()
        {
            LyncClient running = LyncClient.runningClient();
            if (running == null)
            {
                throw new InvalidOperationException("Lync is not running.");
            }
            return running;
        }

        /// <summary>
        /// The client runs as a process named lync: a copy of tail, which Mono finds by its file's
        /// name and which ends by itself when this process does.
        /// </summary>
        private static void start()
        {
            if (LyncClient.runningClient() != null)
            {
                throw new InvalidOperationException("Lync is running already.");
            }
            int ownId = Process.GetCurrentProcess().Id;
            string folder = Path.Combine(Path.GetTempPath(), "lync-stand-in-" + ownId);
            string program = Path.Combine(folder, "lync");
            if (!File.Exists(program))
            {
                Directory.CreateDirectory(folder);
                File.Copy("/usr/bin/tail", program);
            }
            Process process = Process.Start(new ProcessStartInfo(program, "-f /dev/null --pid=" + ownId) { UseShellExecute = false });
            Contact self = new Contact("sip:" + Environment.UserName, new Dictionary<ContactInformationType, object>
            {
                { ContactInformationType.DisplayName, Environment.UserName },
                { ContactInformationType.Availability, ContactAvailability.Free },
                { ContactInformationType.SelfMeetingCalendarState, ContactCalendarState.Free },
                { ContactInformationType.NextMeetingCalendarState, ContactCalendarState.Free },
            });
            LyncClient.Running = new LyncClient(process, self);
            s_Windows = new LyncWindows(process.Id);
        }

        private static void calendar(List<KeyValuePair<string, string>> values)
        {
            Dictionary<ContactInformationType, object> changes = new Dictionary<ContactInformationType, object>();
            foreach (KeyValuePair<string, string> value in values)
            {
                switch (value.Key)
                {
                    case "state":
                        changes[ContactInformationType.SelfMeetingCalendarState] = parse<ContactCalendarState>(value.Value);
                        break;
                    case "next":
                        changes[ContactInformationType.NextMeetingCalendarState] = parse<ContactCalendarState>(value.Value);
                        break;
                    case "time":
                        changes[ContactInformationType.NextMeetingTime] = DateTime.Parse(value.Value, CultureInfo.InvariantCulture);
                        break;
                    case "location":
                        changes[ContactInformationType.LocationName] = value.Value;
                        break;
                    case "subject":
                        changes[ContactInformationType.LocationSubject] = value.Value;
                        break;
                    default:
                        throw new ArgumentException("Unknown calendar field: " + value.Key);
                }
            }
            client().Self.Contact.update(changes);
        }

        private static void contact(string action, List<KeyValuePair<string, string>> values)
        {
            ContactManager manager = client().ContactManager;
            string uri = field(values, "uri");
            Contact known;
            manager.Known.TryGetValue(uri, out known);
            if (action == "add")
            {
                string group = field(values, "group");
                if (known == null)
                {
                    known = newContact(uri, values);
                    lock (manager.GroupList)
                    {
                        manager.Known.Add(uri, known);
                    }
                }
                manager.group(group).add(known);
            }
            else if (known == null)
            {
                throw new ArgumentException("No contact has the URI " + uri);
            }
            else if (action == "remove")
            {
                string group = field(values, "group");
                Microsoft.Lync.Model.Group.Group from = manager.Groups.FirstOrDefault(g => g.Name == group);
                if (from == null)
                {
                    throw new ArgumentException("No group is named " + group);
                }
                from.remove(known);
            }
            else if (action == "rename")
            {
                known.update(new Dictionary<ContactInformationType, object> { { ContactInformationType.DisplayName, field(values, "name") } });
            }
            else if (action == "uri")
            {
                string newUri = field(values, "new");
                lock (manager.GroupList)
                {
                    manager.Known.Add(newUri, known);
                    manager.Known.Remove(uri);
                }
                known.changeUri(newUri);
            }
            else
            {
                throw new ArgumentException("Unknown contact action: " + action);
            }
            s_Windows.showContacts(manager);
        }

        private static Contact newContact(string uri, List<KeyValuePair<string, string>> values)
        {
            List<object> endpoints = new List<object>();
            foreach (KeyValuePair<string, string> value in values)
            {
                ContactEndpointType type;
                if (Enum.TryParse(value.Key, out type))
                {
                    endpoints.Add(new ContactEndpoint(type, value.Value));
                }
                else if (!new[] { "group", "uri", "name", "first", "last", "email" }.Contains(value.Key))
                {
                    throw new ArgumentException("Unknown contact field: " + value.Key);
                }
            }
            return new Contact(uri, new Dictionary<ContactInformationType, object>
            {
                { ContactInformationType.DisplayName, field(values, "name") },
                { ContactInformationType.FirstName, field(values, "first", "") },
                { ContactInformationType.LastName, field(values, "last", "") },
                { ContactInformationType.Email, field(values, "email", "") },
                { ContactInformationType.ContactEndpoints, endpoints },
            });
        }

        /// <summary>
        /// Reads "key=value|key=value"; a key may come more than once.
        /// </summary>
        private static List<KeyValuePair<string, string>> fields(string text)
        {
            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            foreach (string pair in text.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals <= 0)
                {
                    throw new ArgumentException("Expected key=value: " + pair);
                }
                values.Add(new KeyValuePair<string, string>(pair.Substring(0, equals).Trim(), pair.Substring(equals + 1).Trim()));
            }
            return values;
        }

        private static string field(List<KeyValuePair<string, string>> values, string key, string fallback = null)
        {
            foreach (KeyValuePair<string, string> value in values)
            {
                if (value.Key == key)
                {
                    return value.Value;
                }
            }
            if (fallback == null)
            {
                throw new ArgumentException("Missing field: " + key);
            }
            return fallback;
        }

        private static T parse<T>(string text) where T : struct
        {
            T value;
            if (!Enum.TryParse(text, true, out value) || !Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentException("Not a " + typeof(T).Name + ": " + text);
            }
            return value;
        }
    }
}
