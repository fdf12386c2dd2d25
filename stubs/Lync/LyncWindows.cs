// Part of the Lync client stand-in (see Model.cs): Lync's windows, as elements of the UI
// Automation stand-in under RootElement. Nothing is drawn; the elements carry the classes, names,
// process id and bounding rectangles that Lync's windows report.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Lync.Model;

namespace Stubs
{
    internal class LyncWindows
    {
        private const int ROW_HEIGHT = 24;

        private readonly int m_ProcessId;
        private readonly AutomationElement m_MainWindow;
        private readonly AutomationElement m_ContactList;
        private readonly List<AutomationElement> m_Conversations = new List<AutomationElement>();
        private AutomationElement m_Menu;

        public LyncWindows(int processId)
        {
            m_ProcessId = processId;
            m_MainWindow = element("CommunicatorMainWindowClass", "Lync", new Rect(40, 40, 280, 640), AutomationElement.RootElement);
            m_ContactList = element("NetUIVirtualListView", "Contacts", new Rect(50, 120, 260, 540), m_MainWindow);
        }

        private AutomationElement element(string className, string name, Rect bounds, AutomationElement parent)
        {
            AutomationElement created = new AutomationElement(className, name, m_ProcessId, bounds);
            parent.addChild(created);
            return created;
        }

        /// <summary>
        /// The contact list shows an item a group membership, each holding the contact's name.
        /// </summary>
        public void showContacts(ContactManager manager)
        {
            foreach (AutomationElement item in m_ContactList.children())
            {
                item.remove();
            }
            double top = m_ContactList.Current.BoundingRectangle.Top;
            foreach (Contact contact in manager.Groups.SelectMany(g => g))
            {
                string name = (string)contact.GetContactInformation(ContactInformationType.DisplayName);
                AutomationElement item = element("NetUIListViewItem", name, new Rect(50, top, 260, ROW_HEIGHT), m_ContactList);
                item.SelectionItem = new SelectionItemPattern();
                element("NetUILabel", name, new Rect(90, top, 200, ROW_HEIGHT), item).AutomationId = "idContactName";
                top += ROW_HEIGHT;
            }
        }

        /// <summary>
        /// From the contact list the contact's item is selected alone and the menu opens in the
        /// main window; otherwise the conversation window with that name opens, if it is not open,
        /// and the menu opens in it. The menu that was open closes, and the focus moves to the new
        /// one.
        /// </summary>
        public void openMenu(bool fromContactList, string name, IEnumerable<string> customItems)
        {
            AutomationElement window;
            Rect at;
            if (fromContactList)
            {
                AutomationElement chosen = m_ContactList.children().FirstOrDefault(i => i.Current.Name == name);
                if (chosen == null)
                {
                    throw new ArgumentException("The contact list has no " + name);
                }
                foreach (AutomationElement item in m_ContactList.children())
                {
                    item.SelectionItem.Current.IsSelected = item == chosen;
                }
                window = m_MainWindow;
                at = chosen.Current.BoundingRectangle;
            }
            else
            {
                window = m_Conversations.FirstOrDefault(w => w.Current.Name == name);
                if (window == null)
                {
                    window = element("LyncConversationWindowClass", name, new Rect(360, 60 + 40 * m_Conversations.Count, 420, 320), AutomationElement.RootElement);
                    m_Conversations.Add(window);
                }
                at = new Rect(window.Current.BoundingRectangle.X + 20, window.Current.BoundingRectangle.Y + 60, 200, ROW_HEIGHT);
            }
            closeMenu();
            List<string> items = new List<string> { "Send an IM", "Call", "Start a Video Call" };
            items.AddRange(customItems);
            m_Menu = element("Net UI Tool Window", "Context", new Rect(at.X + 120, at.Y + 12, 220, ROW_HEIGHT * items.Count), window);
            m_Menu.ControlType = ControlType.Menu;
            for (int i = 0; i < items.Count; i++)
            {
                element("NetUIAnchor", items[i], new Rect(at.X + 120, at.Y + 12 + ROW_HEIGHT * i, 220, ROW_HEIGHT), m_Menu).ControlType = ControlType.MenuItem;
            }
            Automation.raiseFocusChanged(m_Menu);
        }

        public void hover(string text)
        {
            Automation.raiseFocusChanged(menuItem(text));
        }

        public void click(string text)
        {
            Automation.raiseEvent(InvokePattern.InvokedEvent, menuItem(text));
        }

        private AutomationElement menuItem(string text)
        {
            AutomationElement item = m_Menu == null ? null : m_Menu.children().FirstOrDefault(i => i.Current.Name.Contains(text));
            if (item == null)
            {
                throw new ArgumentException("No open menu has an item " + text);
            }
            return item;
        }

        private void closeMenu()
        {
            if (m_Menu != null)
            {
                m_Menu.remove();
                m_Menu = null;
            }
        }

        public void close()
        {
            closeMenu();
            m_MainWindow.remove();
            foreach (AutomationElement window in m_Conversations)
            {
                window.remove();
            }
        }
    }
}
