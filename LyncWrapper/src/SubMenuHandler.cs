/*
 * Watches UI Automation focus changes inside the Lync process. It detects when Lync's context menu
 * offers the product's menu item (an item whose name contains the product name and "»"), works out
 * which contact the menu belongs to, and shows a LyncSubMenu for that contact next to the item.
 * The focus handler drives the flow: a context menu gaining focus triggers
 * prepareContactForSubmenu and an invoke subscription, the item itself gaining focus stores its
 * rectangle and calls showMenu, and any other Lync element hides the submenu. A one-second timer
 * started by showMenu hides the submenu once the context menu element is gone. The focus handler,
 * the invoke handler and the timer share state under m_lockObj. Construction installs the
 * handlers, but nothing is shown until startSubmenuHandler supplies the proxy and contact
 * container and setLyncPID names the Lync process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;
using Microsoft.Lync.Model;
using System.Threading;
using System.Windows;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace LyncWrapper
{
    /// <summary>
    /// Owns the automation handlers, the watcher timer, the submenu and its display thread;
    /// unInitialize, which the finalizer also runs, releases them.
    /// </summary>
    public class SubMenuHandler
    {
        /// <summary>
        /// The context menu element that the current m_contacts were prepared for. While
        /// isValidElement still accepts it, the focus handler does not prepare again and the
        /// watcher does not hide the submenu.
        /// </summary>
        AutomationElement m_LyncContextMenu;
        /// <summary>
        /// Cached main window, looked up again by getContactListFromMainWindow whenever
        /// isValidElement rejects it.
        /// </summary>
        AutomationElement m_S4BMainWindow;
        const string LYNC_PROCESS_NAME = "lync";
        /// <summary>
        /// Class names of the two kinds of top-level conversation window; isThisChatWindow accepts
        /// either one.
        /// </summary>
        const string CHAT_NORMAL_WIN_CLASS_NAME = "LyncConversationWindowClass";
        const string CHAT_S4B_BASIC_WIN_CLASS_NAME = "LyncTabFrameHostWindowClass";
        const string MAIN_WIN_CLASS_NAME = "CommunicatorMainWindowClass";

        const string CONTACT_LIST_CLASS_NAME = "NetUIVirtualListView";
        const string CONTACT_LIST_ITEM_CLASS_NAME = "NetUIListViewItem";

        /// <summary>
        /// Automation IDs tried in this order inside a contact list item by
        /// getContactNameByAutoIds; the photo's name is used only when the name element gives blank
        /// text.
        /// </summary>
        const string CONTACT_NAME_AUTO_ID = "idContactName";
        const string CONTACT_PHOTO_AUTO_ID = "idContactPhoto";

        /// <summary>
        /// Focus on an element of this class with control type Menu is taken as a Lync context menu
        /// opening.
        /// </summary>
        const string CONTEXT_MENU_CLASS_NAME = "Net UI Tool Window";
        /// <summary>
        /// Together with MORE_BTN_AUTO_ID, identifies the button whose focus is stored in
        /// m_moreButton.
        /// </summary>
        const string MORE_BTN_CLASS_NAME = "NetUISimpleButton";
        const string MORE_BTN_AUTO_ID = "idGCQSMore";
        /// <summary>
        /// Combined with m_ProductName, identifies the product's menu item by its Name text.
        /// </summary>
        private const string ARROW_ASCII_VALUE = "»";

        /// <summary>
        /// Measured in 100-nanosecond ticks, so 20,000,000 ticks is 2 seconds after the last invoke
        /// during which the watcher will not hide the submenu.
        /// </summary>
        private const long EVENT_HANDLE_INTERVEL = 20000000L;
        /// <summary>
        /// Watcher period in milliseconds, passed each time the timer is stopped or restarted.
        /// </summary>
        private const int CONTEXT_MENU_CHECK_INTERVAL = 1000;

        /// <summary>
        /// Ticks of the last invoke of the product's menu item. It is 0 until then, so before any
        /// invoke the watcher's grace check always passes.
        /// </summary>
        private long m_prevTicketCount = 0;
       

        /// <summary>
        /// Read once when the object is created; menu items are matched against this text.
        /// </summary>
        string m_ProductName = Globals.ApplicationGlobals.getProductName();
        /// <summary>
        /// Compared with the focused element's process id. While it stays -1, every focus event
        /// from a real element is ignored, because no element reports that id.
        /// </summary>
        private long m_lyncPID = -1;

        /// <summary>
        /// Contacts resolved for the current context menu and passed to the submenu;
        /// prepareContactForSubmenu clears and then replaces them.
        /// </summary>
        private List<LyncContact> m_contacts = new List<LyncContact>();

        /// <summary>
        /// True only after initialize succeeded and until unInitialize runs; it gates
        /// initSubmenuWindow, the focus handler and teardown.
        /// </summary>
        private bool m_initialized = false;

        /// <summary>
        /// Set by startSubmenuHandler and cleared by stopSubmenuHandler. The focus handler does
        /// nothing while it is false, but the handlers and the timer stay installed.
        /// </summary>
        private bool m_ready = false;       

        /// <summary>
        /// Shared by the timer callback, the focus handler and the invoke handler, which run on
        /// different threads and all read and change the submenu state.
        /// </summary>
        private Object m_lockObj = new Object();
        /// <summary>
        /// Set when a display name was found but neither the cache nor the search gave a contact.
        /// It is passed to the submenu, and showMenu's log uses it to tell this case apart from
        /// having no name at all.
        /// </summary>
        private bool m_noSearchResults = false;
        /// <summary>
        /// True when more than one entry of the main window contact list is selected; in that case
        /// no contact is resolved.
        /// </summary>
        private bool m_multiItemsSelected = false;
        /// <summary>
        /// Set by the invoke handler and cleared by hideMenu and
        /// subscribeOnInvokeCallfromCommunicator. While it is set, the focus handler ignores every
        /// event, so an opened submenu stays until hideMenu runs.
        /// </summary>
        private bool m_submenuSourceEventClick = false;

        /// <summary>
        /// Screen bounds of the product's menu item, taken when the item gains focus; the submenu
        /// is placed using it.
        /// </summary>
        private Rect m_submenuParentRect;

        /// <summary>
        /// Created stopped. showMenu starts it at once with a one-second period, and hideMenu and
        /// prepareContactForSubmenu stop it by setting the due time to Infinite.
        /// </summary>
        private Timer m_ContextMenuCheckTimer;
        /// <summary>
        /// Display thread for m_SubMenu; unInitialize stops it and drops it.
        /// </summary>
        private SubMenuShowThread m_menuThread;
        LyncSubMenu m_SubMenu;
        LyncProxy m_Proxy;
        LyncContactContainer m_ContactContainer;

        /// <summary>
        /// The last focused more button. It is read when no other source yields a name, and set to
        /// null when reading it throws.
        /// </summary>
        AutomationElement m_moreButton;


        [DllImport("kernel32")]
        static extern int AllocConsole(); 
        public SubMenuHandler()
        {
            // unInitialize returns at once here because m_initialized is still false. Any failure
            // is logged and rethrown as a plain Exception carrying only the message, so the caller
            // gets no instance.
            try
            {              
                LyncLogger.logMessage("Starting submenu handler, product name & key " + m_ProductName + "  »", MessageType.MESSAGE_INFO);
                unInitialize();
                LyncLogger.logMessage("About to create submenu ", MessageType.MESSAGE_DEBUG);

                m_initialized = initialize();
            }
            catch (Exception e)
            {
                LyncLogger.logMessage("Exception while creating SubMenuHandler " + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_ERROR);
                m_initialized = false;
                throw new Exception("Exception occured while creating SubMenuhandler object " + e.Message);
            }
        }


        public void setLyncPID(long pid)
        {
            m_lyncPID = pid;
        }
        /// <summary>
        /// Needs startSubmenuHandler to have set m_Proxy first, since the submenu is built from the
        /// proxy's translated strings. A second call keeps the existing submenu and still returns
        /// true; the method returns false only when creation throws.
        /// </summary>
        public bool initSubmenuWindow()
        {
            bool returnValue = false;
            try
            {
                if (m_SubMenu == null)
                {
                    m_SubMenu = new LyncSubMenu(m_Proxy.m_TranslatedStrings);
                    m_SubMenu.phoneNumberSunMenuClicked += new LyncSubMenu.phoneNumberClicked(numberClicked);

                    LyncLogger.logMessage("submenu object created, about to create submenu thread", MessageType.MESSAGE_DEBUG);
                    m_menuThread = new SubMenuShowThread(m_SubMenu);
                    LyncLogger.logMessage("submenu thread created", MessageType.MESSAGE_DEBUG);                   
                }               
                returnValue = true;
            }
            catch (Exception e)
            {
                LyncLogger.logMessage("Exception while creating submenu " + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
            }
            return returnValue;
        }
        /// <summary>
        /// Has no effect until initSubmenuWindow has created the submenu.
        /// </summary>
        public void setTranslatedStrings( Dictionary<string, string> translatedStrings)
        {
            if (m_SubMenu != null)
            {
                m_SubMenu.setTranslatedStrings(translatedStrings);
            }
        }
        /// <summary>
        /// The timer is created with an Infinite due time, so it does not fire until showMenu
        /// starts it. The thread then sleeps four seconds before the focus handler is registered,
        /// which blocks the constructor for that long. On failure this returns false instead of
        /// throwing.
        /// </summary>
        private bool initialize()
        {
            bool returnValue = false;
            try
            {               
                LyncLogger.logMessage("about to create and initialize event handler", MessageType.MESSAGE_DEBUG);
                m_ContextMenuCheckTimer  = new Timer(new TimerCallback(contextMenuWatcherCallBack),null, System.Threading.Timeout.Infinite, CONTEXT_MENU_CHECK_INTERVAL);
                Thread.Sleep(4000);
                Automation.AddAutomationFocusChangedEventHandler(
               onFocusChangedHandler);               
                LyncLogger.logMessage("SubMenu handler initialized ", MessageType.MESSAGE_DEBUG);                
                returnValue = true;
            }
            catch(Exception e)
            {
                LyncLogger.logMessage("Exception while initializing SubMenuHandler/Automation" + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
            }
            return returnValue;
        }

        /// <summary>
        /// Stores the proxy and container that the other methods read, and builds the submenu only
        /// when initialize succeeded. It sets m_ready in both cases, but focus events also need
        /// m_initialized.
        /// </summary>
        public void startSubmenuHandler(LyncContactContainer contactContainer, LyncProxy lyncProxy)
        {
            this.m_Proxy = lyncProxy;
            this.m_ContactContainer = contactContainer;
            if (m_initialized)
            {
                initSubmenuWindow();
            }

            m_ready = true;
        }

        /// <summary>
        /// Only stops focus handling; the timer, the handlers and any visible submenu are left as
        /// they are.
        /// </summary>
        public void stopSubmenuHandler()
        {
            m_ready = false;
        }

        /// <summary>
        /// Stops the watcher, removes the automation handlers, detaches the click handler and stops
        /// the submenu thread; afterwards initSubmenuWindow would create the submenu and its thread
        /// again.
        /// </summary>
        public void unInitialize()
        {
            // Teardown runs at most once per initialization. m_initialized is cleared at the end
            // even when a step throws, so any later call, including the finalizer's, returns here.
            if (!m_initialized)
            {
                LyncLogger.logMessage("unInitialize: SubMenuHandler not being initialized", MessageType.MESSAGE_DEBUG);
                return;
            }
            try
            {
                LyncLogger.logMessage("Submenu Handler Un-Initialize", MessageType.MESSAGE_DEBUG);               
                // Disposing the timer stops watcher callbacks. removeEventHandlers runs while
                // m_initialized is still true, so its own guard passes.
                m_ContextMenuCheckTimer.Dispose();
                removeEventHandlers();
                if (m_SubMenu != null)
                {                    
                    // A new delegate for the same instance method compares equal to the one that
                    // was added, so this detaches the handler added in initSubmenuWindow.
                    m_SubMenu.phoneNumberSunMenuClicked -= new LyncSubMenu.phoneNumberClicked(numberClicked);
                }
                if (m_menuThread != null)
                    m_menuThread.stopThread();
                m_menuThread = null;              
                m_SubMenu = null;                             
            }
            catch (Exception e)
            {
                LyncLogger.logMessage("Exception in unInitialize" + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_ERROR);
            }
            LyncLogger.logMessage("Submenu Handler Un-Initialized", MessageType.MESSAGE_INFO);
            m_initialized = false;
        }

        /// <summary>
        /// RemoveAllEventHandlers removes every UI Automation handler this application registered.
        /// That includes the focus handler and every invoke handler added by
        /// subscribeOnInvokeCallfromCommunicator.
        /// </summary>
        private void removeEventHandlers()
        {
            if (!m_initialized)
            {
                LyncLogger.logMessage("removeEventHandlers: SubMenuHandler not being initialized", MessageType.MESSAGE_DEBUG);
                return;
            }
            try
            {
                Automation.RemoveAllEventHandlers();
            }
            catch(Exception e)
            {
                LyncLogger.logMessage("Exception in RemoveAllEventHandlers " + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
            }
            LyncLogger.logMessage("removeEventHandlers done" + Environment.StackTrace, MessageType.MESSAGE_DEBUG);
        }
        /// <summary>
        /// Runs unInitialize on the finalizer thread; it returns early when teardown has already
        /// happened.
        /// </summary>
        ~SubMenuHandler()
        {
            unInitialize();           
          
            LyncLogger.logMessage("~SubMenuHandler called " + Environment.StackTrace, MessageType.MESSAGE_DEBUG);
        }

        /// <summary>
        /// Stops the watcher, clears the click flag so focus events are handled again, and hides
        /// the submenu. A failure, such as having no submenu yet, is only logged.
        /// </summary>
        private void hideMenu()
        {
            try
            {
                m_ContextMenuCheckTimer.Change(System.Threading.Timeout.Infinite, CONTEXT_MENU_CHECK_INTERVAL);
                m_submenuSourceEventClick = false;
                m_SubMenu.hideMenu();               
                LyncLogger.logMessage("Hiding submenu", MessageType.MESSAGE_TRACE);
            }
            catch(Exception e)
            {
                LyncLogger.logMessage("Exception in hideMenu" + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread every second while the submenu is shown. It acts only after
        /// the context menu element has become unavailable and more than 2 seconds have passed
        /// since the last invoke: an invoke at tick T keeps the submenu until T + 20,000,000 is
        /// passed. It then hides the menu when the submenu's canClose returns false.
        /// </summary>
        void contextMenuWatcherCallBack(Object state)
        {      
            lock (m_lockObj)
            {
                if (!isValidElement(m_LyncContextMenu))
                {
                    LyncLogger.logMessage("Submenu watcher contextMenuWatcherCallBack  Called", MessageType.MESSAGE_TRACE);
                    long currentTicket = DateTimeOffset.Now.Ticks;
                    if (m_prevTicketCount + EVENT_HANDLE_INTERVEL < currentTicket)
                    {
                        if (m_SubMenu.canClose() == false)
                            hideMenu();
                    }
                }
            }
        }

        /// <summary>
        /// Searches only the direct children of the desktop and keeps the first window with the
        /// main window class. When none is found, the cached element keeps its previous value.
        /// </summary>
        private void initS4BMainWindow()
        {
            try
            {
                AutomationElementCollection desktopChildren = AutomationElement.RootElement.FindAll(
                                              TreeScope.Children,
                                              new PropertyCondition(AutomationElement.ClassNameProperty, MAIN_WIN_CLASS_NAME));

                if (desktopChildren.Count > 0)
                {
                    m_S4BMainWindow = desktopChildren[0];
                    LyncLogger.logMessage("initS4BMainWindow Name: " + m_S4BMainWindow.Current.Name
                        + "  class " + m_S4BMainWindow.Current.ClassName, MessageType.MESSAGE_INFO);
                }
                else
                {
                    LyncLogger.logMessage("initS4BMainWindow Unable to find the S4B main window ", MessageType.MESSAGE_WARNING);
                }
            }
            catch (Exception e)
            {
                LyncLogger.logMessage("Exception while initializing SubMenuHandler/Automation" + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
            }
        }
        /// <summary>
        /// Returns the first element of the contact list class anywhere under the main window. It
        /// returns null when the window or the list is not found, or when the search throws; any
        /// further matches are only logged.
        /// </summary>
        private AutomationElement getContactListFromMainWindow()
        {
            AutomationElement returnValue = null;

            if ( !isValidElement(m_S4BMainWindow))
            {
                initS4BMainWindow();
            }

            if (m_S4BMainWindow != null)
            {
                try
                {
                    AutomationElementCollection contactListCol =
                                                    m_S4BMainWindow.FindAll(TreeScope.Subtree,
                                                    new PropertyCondition(AutomationElement.ClassNameProperty, CONTACT_LIST_CLASS_NAME));
                    if (contactListCol.Count > 0)
                    {
                        returnValue = contactListCol[0];
                        LyncLogger.logMessage("getContactListFromMainWindow Name: " + returnValue.Current.Name
                           + "  class " + returnValue.Current.ClassName, MessageType.MESSAGE_DEBUG);
                        for (int i = 1; i < contactListCol.Count; i++)
                        {
                            LyncLogger.logMessage("getContactListFromMainWindow  items " + contactListCol[i].Current.Name
                           + "  class " + contactListCol[i].Current.ClassName, MessageType.MESSAGE_DEBUG);
                        }
                    }
                    else
                    {
                        LyncLogger.logMessage("getContactListFromMainWindow Unable to find the contactlist from main window ", MessageType.MESSAGE_WARNING);

                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                LyncLogger.logMessage("getContactListFromMainWindow unable to get m_S4BMainWindow ( is NULL ) ", MessageType.MESSAGE_DEBUG);
            }
            return returnValue;
        }

        /// <summary>
        /// TreeScope.Subtree includes the element itself. Returns the Name of the first match, or
        /// an empty string when there is none.
        /// </summary>
        private string getNameByAutoIds(AutomationElement element, string automationID)
        {
            string returnValue = "";
            AutomationElementCollection contactNameCollection =
                                            element.FindAll(TreeScope.Subtree,
                                            new PropertyCondition(AutomationElement.AutomationIdProperty, automationID));

            if (contactNameCollection.Count > 0)
            {
                returnValue = contactNameCollection[0].Current.Name;
            }
            LyncLogger.logMessage("getNameByAutoIds Name: " + returnValue + "  AutoID " + automationID, MessageType.MESSAGE_DEBUG);
            return returnValue;
        }
        /// <summary>
        /// Falls back to the photo element's name only when the name element gives nothing but
        /// whitespace, and still returns that blank result if both are blank.
        /// </summary>
        private string getContactNameByAutoIds(AutomationElement element)
        {
            string returnValue = "";
            returnValue = getNameByAutoIds(element, CONTACT_NAME_AUTO_ID);
            if (returnValue.Trim().Count() == 0)
            {
                returnValue = getNameByAutoIds(element, CONTACT_PHOTO_AUTO_ID);
            }
            return returnValue;
        }
        /// <summary>
        /// Walks control-view parents until the next parent is the desktop root, and returns the
        /// element just below it; an element that is itself top-level is returned unchanged.
        /// </summary>
        private static AutomationElement getTopLevelWindow(AutomationElement element)
        {
            TreeWalker walker = TreeWalker.ControlViewWalker;

            AutomationElement returnValue;
            AutomationElement elementParent = null;
            AutomationElement elementPrevious = element;

            while (true)
            {
                LyncLogger.logMessage("getTopLevelWindow trying to get parent of : "
                   + elementPrevious.Current.ClassName  +  "  Name: " + elementPrevious.Current.Name, MessageType.MESSAGE_TRACE);
                elementParent = walker.GetParent(elementPrevious);
                if (elementParent == AutomationElement.RootElement)
                {
                    break;
                }
                else
                {
                    elementPrevious = elementParent;
                }
            }
            returnValue = elementPrevious;
            LyncLogger.logMessage("getTopLevelWindow class: "
                   + returnValue.Current.ClassName + "  Name: " + returnValue.Current.Name, MessageType.MESSAGE_DEBUG);
            return returnValue;
        }
        /// <summary>
        /// Checks the element itself first, then its control-view ancestors, and returns the first
        /// whose class name matches exactly. Reaching the desktop root without a match returns
        /// null.
        /// </summary>
        private AutomationElement getParentAs(AutomationElement element, string parentClsName)
        {
            AutomationElement returnValue = null;
            if(element == null)
            {
                LyncLogger.logMessage("Automation element is null.", MessageType.MESSAGE_ERROR);
                return null;
            }
            TreeWalker walker = TreeWalker.ControlViewWalker;
            AutomationElement elementParent = null;
            AutomationElement elementPrevious = element;

            while (true)
            {
                LyncLogger.logMessage("getParentAs trying to get parent as of : "
                   + elementPrevious.Current.ClassName  + "  Name: " + elementPrevious.Current.Name, MessageType.MESSAGE_DEBUG);

                if (elementPrevious.Current.ClassName == parentClsName)
                {
                    returnValue = elementPrevious;
                    break;
                }
                else
                {
                    elementParent = walker.GetParent(elementPrevious);
                    if (elementParent == AutomationElement.RootElement)
                    {
                        LyncLogger.logMessage("getParentAs Could not find the parent for : "
                        + element.Current.ClassName + "  Name: " + element.Current.Name, MessageType.MESSAGE_WARNING);
                        break;
                    }
                    else
                    {
                        elementPrevious = elementParent;
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Hands the current contacts, the anchor rectangle and the flags to the submenu, then
        /// starts the watcher with no delay so the first check runs immediately.
        /// </summary>
        private void showMenu()
        {
            LyncLogger.logMessage("Showing menu for " +
                (m_contacts.Count() > 0 ? m_contacts[0].getDisplayName() : (m_noSearchResults ? " No User Found(lync still initializing) " : " No User Found !!! "))
                , MessageType.MESSAGE_TRACE);
            m_SubMenu.displayMenu(m_contacts, m_submenuParentRect, m_multiItemsSelected, m_submenuSourceEventClick, m_noSearchResults);

            m_ContextMenuCheckTimer.Change(0, CONTEXT_MENU_CHECK_INTERVAL);
        }

        /// <summary>
        /// Walks the list's direct children in the raw view, skipping any child that has no
        /// children of its own. The selection pattern is read from the child, or from its first
        /// child when the child lacks it, and each selected entry is resolved to a name. A failure
        /// on one entry is logged or ignored, and the walk continues with the next sibling.
        /// </summary>
        private List<string> getSelectedContactsDisplayNameFromContactList(AutomationElement contactList)
        {               
            List<string> returnValue = new List<string>();
            AutomationElement nextRawTreeItem = TreeWalker.RawViewWalker.GetFirstChild(contactList);
            string debugStr = "";

            LyncLogger.logMessage("getSelectedContactsDisplayNameFromContactList Going through the list "
                    + contactList.Current.Name
                    + ",    "
                    + contactList.Current.ClassName, MessageType.MESSAGE_TRACE);
            while (nextRawTreeItem != null)
            {
                AutomationElement nextRawItemFirstChild = 
                    TreeWalker.RawViewWalker.GetFirstChild(nextRawTreeItem);
                if (nextRawItemFirstChild != null)
                {
                    try
                    {
                        SelectionItemPattern selItemPattern = null;
                        AutomationElement itemWithSelectionPattern = null;
                        bool available
                            = (bool)nextRawTreeItem.GetCurrentPropertyValue(AutomationElement.IsSelectionItemPatternAvailableProperty);
                        if (available)
                        {
                            itemWithSelectionPattern = nextRawTreeItem;
                            selItemPattern
                              = nextRawTreeItem.GetCurrentPattern(
                                         SelectionItemPattern.Pattern)
                                      as SelectionItemPattern;
                        }
                        else
                        {
                            available = (bool)nextRawItemFirstChild.GetCurrentPropertyValue(AutomationElement.IsSelectionItemPatternAvailableProperty);
                            if (available)
                            {
                                itemWithSelectionPattern = nextRawItemFirstChild;
                                selItemPattern
                                  = nextRawItemFirstChild.GetCurrentPattern(
                                             SelectionItemPattern.Pattern)
                                          as SelectionItemPattern;
                            }
                        }
                        // available reflects whichever element was checked last, so it is true
                        // exactly when itemWithSelectionPattern was set.
                        if (available)
                        {
                            try
                            {
                                if (selItemPattern.Current.IsSelected)
                                {   
                                    string selectedContactFromList = getSelectedContactFromContactListItem(itemWithSelectionPattern);
                                    debugStr = debugStr + "\n Selected : " + selectedContactFromList;                                    
                                    returnValue.Add(selectedContactFromList);
                                }
                                else
                                {
                                    debugStr = debugStr + "\n Not selected : " + itemWithSelectionPattern.Current.Name;                                   
                                }
                            }
                            catch (Exception) { }                     
                        }
                    }  
                    catch(Exception e)
                    {
                        LyncLogger.logMessage("Exception while getting context menu " + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
                    }
                }
                // debugStr accumulates, so each entry's log line repeats all the earlier entries.
                LyncLogger.logMessage("Current contact list item status : " + debugStr, MessageType.MESSAGE_TRACE);
                nextRawTreeItem = TreeWalker.RawViewWalker.GetNextSibling(nextRawTreeItem);
            } 
            return returnValue;
        }

        /// <summary>
        /// Tries the container's cache for the exact display name first, and falls back to
        /// SearchForGroupOrContact only when the cache gives no contacts. The list stays empty when
        /// both fail.
        /// </summary>
        private List<LyncContact> searchAndPrepareLyncContacts(string dispName)
        {
            LyncLogger.logMessage("Searching from cache searchAndPrepareLyncContacts: " + dispName, MessageType.MESSAGE_TRACE);
            List<LyncContact> returnValue = new List<LyncContact>();
            
            if (m_ContactContainer.hasGiveDisplayName(dispName))
            {
                returnValue = m_ContactContainer.getContactsForGivenDisplayName(dispName);
            }
            if (returnValue.Count == 0)
            {
                LyncLogger.logMessage(" Not Found the contect in the cache '"+ dispName + "  "+ dispName.Count() , MessageType.MESSAGE_DEBUG);

                returnValue = m_ContactContainer.SearchForGroupOrContact(dispName);
                if (returnValue.Count == 0)
                {
                    LyncLogger.logMessage("Not found while searching  too: " + dispName, MessageType.MESSAGE_DEBUG);
                }
                else
                {
                    LyncLogger.logMessage("Found in the search results with display name: " + dispName, MessageType.MESSAGE_DEBUG);
                }
            }
            if (returnValue.Count == 0)
            {
                LyncLogger.logMessage("Not found contact with display name: " + dispName, MessageType.MESSAGE_DEBUG);
            }
            else
            {
                LyncLogger.logMessage("Found contact with display name: " + dispName, MessageType.MESSAGE_DEBUG);
            }
            return returnValue;
        }
        /// <summary>
        /// Concatenates the results for each name in order, so a contact matched by two names
        /// appears twice.
        /// </summary>
        private List<LyncContact> searchAndPrepareLyncContacts(List<string> selectedContacts)
        {
            List<LyncContact> returnValue = new List<LyncContact>();
            foreach (string item in selectedContacts)
            {
                returnValue.AddRange(searchAndPrepareLyncContacts(item));
            }
            return returnValue;
        }

        /// <summary>
        /// Matches the window title against known display names. When that gives a blank result,
        /// the raw title itself is used as the name.
        /// </summary>
        private string getDisplayNameFromChatWind(AutomationElement chatWindow)
        {
            string returnValue = m_ContactContainer.getContactDisplayNameMatchingFromText(chatWindow.Current.Name);
            LyncLogger.logMessage("Display name in" + chatWindow.Current.ClassName+   ",   out :" + returnValue , MessageType.MESSAGE_DEBUG);

            if (returnValue.Trim().Length <= 0)
            {
                returnValue = chatWindow.Current.Name;
                LyncLogger.logMessage("Could not find display from the cache, setting dispname as :" + returnValue, MessageType.MESSAGE_DEBUG);
            }
            return returnValue;
        }
        /// <summary>
        /// Tries four sources in order, each only when the previous ones left a blank string: the
        /// automation IDs, the first email in the item's Name text, the first phone number in that
        /// text, then a known display name found in that text. It can still return an empty string.
        /// </summary>
        private string getSelectedContactFromContactListItem(AutomationElement listitem)
        {
            string returnValue = getContactNameByAutoIds(listitem);

            if (returnValue.Trim().Count() <= 0)
            {
                returnValue = getContactEmailFromHisotryText(listitem.Current.Name);
                LyncLogger.logMessage("Contact name could not optain by IDs, trying search email? :  " + returnValue, MessageType.MESSAGE_DEBUG);
            }
            if (returnValue.Trim().Count() <= 0)
            {
                returnValue = getContactNumberFromHisotryText(listitem.Current.Name);
                LyncLogger.logMessage("Contact name could not optain by IDs & Email,  trying search number ? :  " + returnValue, MessageType.MESSAGE_DEBUG);
            }
            if (returnValue.Trim().Count() <= 0)
            {              
                returnValue = m_ContactContainer.getContactDisplayNameMatchingFromText(listitem.Current.Name);
                LyncLogger.logMessage("Contact name could not optain by IDs, Email, Number,  trying text containing display name :  " + returnValue, MessageType.MESSAGE_DEBUG);
            }

            LyncLogger.logMessage("getSelectedContactFromContactListItem :" + returnValue, MessageType.MESSAGE_DEBUG);
            return returnValue;
        }
        /// <summary>
        /// A null element is never treated as a chat window.
        /// </summary>
        private bool isThisChatWindow(AutomationElement element)
        {
            bool returnValue = false;
            if (element != null)
            {
                returnValue = ((CHAT_S4B_BASIC_WIN_CLASS_NAME == element.Current.ClassName.ToString())
                    || (element.Current.ClassName.ToString() == CHAT_NORMAL_WIN_CLASS_NAME));
                LyncLogger.logMessage("isThisChatWindow  class : " + element.Current.ClassName + ",  chatWindow?: " + returnValue.ToString(), MessageType.MESSAGE_TRACE);
            }
            return returnValue;
        }
        /// <summary>
        /// Yields a name only when exactly one entry is selected. With several selected it returns
        /// an empty string and sets m_multiItemsSelected; with none selected it also returns an
        /// empty string.
        /// </summary>
        private string getDisplayNameFromMainWindow()
        {
            LyncLogger.logMessage("getDisplayNameFromMainWindow ", MessageType.MESSAGE_TRACE);
            string returnValue = "";
            AutomationElement contactList = getContactListFromMainWindow();

            if (contactList != null)
            {
                LyncLogger.logMessage("Got the contactlist", MessageType.MESSAGE_TRACE);
                List<string> dispNameFromSelectedItems = getSelectedContactsDisplayNameFromContactList(contactList);
                if (dispNameFromSelectedItems.Count > 0)
                {
                    // This flag is only set when at least one entry is selected; otherwise it keeps
                    // the false that prepareContactForSubmenu gave it for this menu.
                    m_multiItemsSelected = (dispNameFromSelectedItems.Count > 1);
                    if (m_multiItemsSelected)
                    {
                        LyncLogger.logMessage("More then one items are selected (not supported): ", MessageType.MESSAGE_WARNING);
                    }
                    else
                    {
                        returnValue = dispNameFromSelectedItems[0];
                    }
                }
                else
                {
                    LyncLogger.logMessage("Unable to get it from  ContactList selection ", MessageType.MESSAGE_WARNING);

                }
            }
            else
            {
                LyncLogger.logMessage("ContactList is null", MessageType.MESSAGE_WARNING);
                
            }
            LyncLogger.logMessage("Got it from ContactList selection : " + returnValue, MessageType.MESSAGE_DEBUG);
            return returnValue;
        }

        /// <summary>
        /// Treats an element as alive when Current.ProcessId can be read and is positive. Reading
        /// properties of an element whose UI is gone throws, which is caught and yields false.
        /// </summary>
        private bool isValidElement(AutomationElement ae)
        {
            bool returnValue = false;
            if (ae != null)
            {
                try
                {
                    if (ae.Current.ProcessId > 0)
                        returnValue = true;
                }
                catch (Exception) { }
            }
            return returnValue;
        }
         /// <summary>
         /// Clears the click flag and listens for Invoke on this single element only. Each call
         /// adds another handler, and they are removed only by RemoveAllEventHandlers.
         /// </summary>
         public void subscribeOnInvokeCallfromCommunicator(AutomationElement menuItem)
        {            
            m_submenuSourceEventClick = false;
            if (menuItem!=null)
            {
                Automation.AddAutomationEventHandler(
                    InvokePattern.InvokedEvent, menuItem, TreeScope.Element,
                    onCallFromCommInvoked);
                LyncLogger.logMessage("subscribeOnInvokeCallfromCommunicator subcribed", MessageType.MESSAGE_TRACE);
            }
        }
        private void onCallFromCommInvoked(object src, AutomationEventArgs e)
        {
            LyncLogger.logMessage("Call with Communciator Menu Item invoked", MessageType.MESSAGE_DEBUG ) ;
            // Only the invoke event sets the click flag and the timestamp that the watcher's
            // two-second grace period is measured from; the lock keeps a focus event from
            // rebuilding the contacts meanwhile.
            lock (m_lockObj)
            {
                if (e.EventId == InvokePattern.InvokedEvent)
                {                
                    m_submenuSourceEventClick = true;
                    m_prevTicketCount = DateTimeOffset.Now.Ticks;
                    // Shows the submenu at the rectangle the focus handler last stored for the
                    // product's menu item.
                    showMenu();
                }
            }
           
        }

        /// <summary>
        /// Returns the first match, or an empty string. A match needs a digit, then 3 to 10 digits
        /// or 9 to 18 digits and separators, then a digit, so "12345" is the shortest plain number.
        /// It must be followed by '|', ',', whitespace, '&lt;' or '.', so a number at the very end
        /// of the text is not found. It also may not follow a letter, a digit, '.', '=' or a slash.
        /// </summary>
        private string getContactNumberFromHisotryText(string  numberWithHistoryInfo)
        {
            string returnValue = "";
            Regex rgx = new Regex(@"(?<![\.\=\d\/\\a-zA-Z])\+?(\(?\d([\d]{3,10}|[\d\s\-\.\,\|\(\)\\\/]{9,18})\d)(?=[\|\,\s\n\t\<\.])(?!(a-zA-Z))",
               RegexOptions.IgnoreCase);

            MatchCollection matches = rgx.Matches(numberWithHistoryInfo);

            if (matches.Count > 0)
            {
                returnValue = matches[0].Value;
            }
            LyncLogger.logMessage("getContactNumberFromHisotryText input: " + numberWithHistoryInfo + ", Parsed no: " + returnValue, MessageType.MESSAGE_DEBUG);
            return returnValue;
        }
        /// <summary>
        /// Returns the first address-like match, or an empty string. A match is word characters
        /// with optional '.', '-' or '+' parts, then '@', then a domain containing at least one
        /// dot.
        /// </summary>
        private string getContactEmailFromHisotryText(string emailWithHistoryInfo)
        {
            string returnValue = "";
            Regex rgx = new Regex(@"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*",
            RegexOptions.IgnoreCase);
            MatchCollection matches = rgx.Matches(emailWithHistoryInfo);
            if (matches.Count > 0)
            {
                returnValue = matches[0].Value;
            }
            LyncLogger.logMessage("getContactNumberFromHisotryText input: " + emailWithHistoryInfo + ", Parsed no: " + returnValue, MessageType.MESSAGE_DEBUG);
            return returnValue;
        }

        /// <summary>
        /// Uses the stored more button only while it is on screen, resolving its enclosing contact
        /// list item like a selected item. Any exception, such as the button's UI having gone,
        /// clears m_moreButton, which makes prepareContactForSubmenu fall back to the main window.
        /// </summary>
        private  string getDisplayNameFromMouserOverMoreButtonSource()
        {
            string returnValue = "";
            try
            {
                if (!m_moreButton.Current.IsOffscreen)
                {                   
                    AutomationElement itemOnMoreButton = getParentAs(m_moreButton, CONTACT_LIST_ITEM_CLASS_NAME);
                    if (itemOnMoreButton != null)
                    {
                        returnValue
                            = getSelectedContactFromContactListItem(itemOnMoreButton);
                    }
                    else
                    {
                        LyncLogger.logMessage("List item null source morebutton", MessageType.MESSAGE_TRACE);
                    }
                }
                else
                {
                    LyncLogger.logMessage("Morebutton not visible", MessageType.MESSAGE_WARNING);
                }
            }
            catch (Exception)
            {
                m_moreButton = null;
            }
            LyncLogger.logMessage("getDisplayNameFromMouserOverMoreButtonSource " + returnValue, MessageType.MESSAGE_DEBUG);
            return returnValue;
        }

        /// <summary>
        /// Both callers hold m_lockObj. It resets the per-menu flags, stops the watcher and records
        /// element as the current context menu before anything else, so a later focus event sees a
        /// live menu and does not prepare again. The display name comes from the window title when
        /// the menu sits in a conversation window. Otherwise it comes from the enclosing contact
        /// list item, then the more button, then the main window selection.
        /// </summary>
        private void prepareContactForSubmenu(AutomationElement element)
        {
            m_noSearchResults = false;
            m_multiItemsSelected = false;
            LyncLogger.logMessage("prepareContactForSubmenu ", MessageType.MESSAGE_TRACE);
            m_ContextMenuCheckTimer.Change(System.Threading.Timeout.Infinite, CONTEXT_MENU_CHECK_INTERVAL);

            m_LyncContextMenu = element;

            string dispName = "";
            m_contacts.Clear();
            // hideMenu also clears the click flag, so focus events are handled again after this.
            hideMenu();
            LyncLogger.logMessage("Trying to get display name from parent of :"
                + element.Current.Name + "(" + element.Current.ClassName + ")", MessageType.MESSAGE_TRACE);
            
            AutomationElement parentElement = getTopLevelWindow(element);
            if (isThisChatWindow(parentElement))
            {
                dispName = getDisplayNameFromChatWind(parentElement);               
            }            
            else
            {
                AutomationElement itemOnMoreClicked = getParentAs(element, CONTACT_LIST_ITEM_CLASS_NAME);
                if (itemOnMoreClicked != null)
                {
                    dispName = getSelectedContactFromContactListItem(itemOnMoreClicked);
                }
                if (dispName == "")
                {
                    LyncLogger.logMessage("Could not get display name from parent of :"
                        + element.Current.Name + "(" + element.Current.ClassName + ")", MessageType.MESSAGE_TRACE);
                    // These two checks are not alternatives. When the more button lookup throws,
                    // it clears m_moreButton and the second check then asks the main window; a
                    // button that yields an empty string without throwing leaves dispName empty.
                    if (m_moreButton != null)
                    {
                        dispName = getDisplayNameFromMouserOverMoreButtonSource();                        
                        LyncLogger.logMessage("Display name from more button while mouse over :" + dispName, MessageType.MESSAGE_TRACE);
                    }
                    

                    if (m_moreButton == null)
                    {
                        dispName = getDisplayNameFromMainWindow();
                        LyncLogger.logMessage("Display name from main window :" + dispName, MessageType.MESSAGE_TRACE);
                    }
                }
            }

            // There are three outcomes: contacts are found; a name is found with no contacts,
            // which sets m_noSearchResults; or no name is found, which leaves m_contacts empty and
            // the flag false.
            if (dispName.Trim().Length > 0)
            {                
                m_contacts = searchAndPrepareLyncContacts(dispName);
                if (m_contacts.Count == 0)
                {
                    LyncLogger.logMessage("Lync did not find any matching display name '" + dispName + "', please try after sometime", MessageType.MESSAGE_INFO);
                    m_noSearchResults = true;
                }
                else
                {
                    LyncLogger.logMessage("Lync found display name matching '" + dispName + "' : " + m_contacts.Count, MessageType.MESSAGE_INFO);
                }

             }
            else
            {
                LyncLogger.logMessage("Unable to get the selected item ", MessageType.MESSAGE_WARNING);
            }
        }

        /// <summary>
        /// Runs on a UI Automation thread for every focus change on the desktop. The readiness
        /// check happens before the lock is taken.
        /// </summary>
        private  void onFocusChangedHandler(object src, AutomationFocusChangedEventArgs args)
        {
            if (!m_initialized || !m_ready)
            {
                LyncLogger.logMessage("Not initialized  Initialized : " + m_initialized.ToString() + ", Ready : " + m_ready.ToString(), MessageType.MESSAGE_WARNING);
                return;
            }

            lock (m_lockObj)
            {
                try
                {           
                    AutomationElement focusedElement = src as AutomationElement;
                    // Elements from other processes are ignored, which relies on setLyncPID having
                    // been called.
                    if ( (focusedElement != null && focusedElement.Current.ProcessId != m_lyncPID) )
                    {
                       return;
                    }
                    // After the menu item was invoked, focus changes no longer hide or rebuild the
                    // submenu until hideMenu clears this flag.
                    if ( m_submenuSourceEventClick)
                    {
                        return;
                    }
                    LyncLogger.logMessage("onFocusChangedHandler Focused element class: "
                         + focusedElement.Current.ClassName + ", Element name: "
                         +  focusedElement.Current.Name,  MessageType.MESSAGE_TRACE);

                    // A context menu opening. It is prepared only when it contains a product item
                    // and no earlier context menu is still alive, and only the first matching item
                    // gets the invoke handler.
                    if (focusedElement.Current.ClassName == CONTEXT_MENU_CLASS_NAME
                        && focusedElement.Current.ControlType == ControlType.Menu)
                    {                        
                        try
                        {
                            Condition condition = new AndCondition(
                                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem)
                                );
                            // Searches all descendants of the menu; only menu items whose name
                            // contains both the product name and "»" count.
                            var menuItems = focusedElement.FindAll(TreeScope.Descendants, condition).Cast<AutomationElement>()
                                .Where(x => x.Current.Name.Contains(m_ProductName) && x.Current.Name.Contains(ARROW_ASCII_VALUE))
                                .Select(x => x).ToList();
                            if (menuItems.Count > 0)
                            {                                    
                                if ( !isValidElement(m_LyncContextMenu))
                                {
                                    prepareContactForSubmenu(focusedElement);
                                    subscribeOnInvokeCallfromCommunicator(menuItems[0]);
                                }
                            }
                            else
                            {
                                LyncLogger.logMessage("Context menu doesn't product name: " + m_ProductName + ", and  »"  , MessageType.MESSAGE_DEBUG);
                            }                            
                        }
                        catch (Exception e)
                        {                                
                            LyncLogger.logMessage("Exception while getting context menu " + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
                        }
                    }
                    else if (focusedElement.Current.ClassName == MORE_BTN_CLASS_NAME
                        && focusedElement.Current.AutomationId == MORE_BTN_AUTO_ID)
                    {
                        m_moreButton = focusedElement;                          
                        LyncLogger.logMessage("Element source from More button \n", MessageType.MESSAGE_DEBUG);
                    }
                    else if (focusedElement.Current.ControlType == ControlType.MenuItem
                        && focusedElement.Current.Name.Contains(m_ProductName)
                        && focusedElement.Current.Name.Contains(ARROW_ASCII_VALUE))
                    {
                        m_submenuParentRect = new Rect(focusedElement.Current.BoundingRectangle.X, focusedElement.Current.BoundingRectangle.Y,
                                 focusedElement.Current.BoundingRectangle.Width, focusedElement.Current.BoundingRectangle.Height);
                        if (!isValidElement(m_LyncContextMenu))
                        {
                            subscribeOnInvokeCallfromCommunicator(focusedElement);
                            prepareContactForSubmenu(focusedElement);
                        }
                        showMenu();
                    }
                    else
                    {
                        hideMenu();
                    }
                  }
                  catch (Exception e)
                  {
                     LyncLogger.logMessage("Exception caused in onFocusChangedHandler() " + e.Message + "\n" + e.StackTrace, MessageType.MESSAGE_WARNING);
                  }
                }
        }//end of onFocusChangedHandler

        /// <summary>
        /// Handler for the submenu's number click. It passes the chosen number and name parts to
        /// the proxy's createParticipantForCall, then hides the submenu directly, leaving the
        /// watcher timer and the click flag as they are.
        /// </summary>
        public void numberClicked(string number,string displayName, string firstName, string lastName)
        {          
            LyncLogger.logMessage("submenu number is clicked with number : " + number, MessageType.MESSAGE_DEBUG);
            m_Proxy.createParticipantForCall(number, displayName, firstName, lastName);
            m_SubMenu.hideMenu();
        }
    }
}
