// Stand-in for Windows UI Automation (System.Windows.Automation), which Mono does not ship and
// NuGet does not serve. It holds a real element tree under RootElement, searched and walked as
// UI Automation does, and real handler lists; only the members that SubMenuHandler calls are
// public. The Lync stand-in builds its windows on it through the internal members.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Automation
{
    /// <summary>
    /// UI Automation's TreeScope also has Parent and Ancestors; this stub has neither, so a search
    /// here can only go down the tree.
    /// </summary>
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = 7,
    }

    public class AutomationIdentifier
    {
        internal AutomationIdentifier(string programmaticName)
        {
            ProgrammaticName = programmaticName;
        }

        public string ProgrammaticName { get; private set; }

        public override string ToString()
        {
            return ProgrammaticName;
        }
    }

    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(string programmaticName) : base(programmaticName)
        {
        }
    }

    public class AutomationEvent : AutomationIdentifier
    {
        internal AutomationEvent(string programmaticName) : base(programmaticName)
        {
        }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(string programmaticName) : base(programmaticName)
        {
        }
    }

    public class ControlType : AutomationIdentifier
    {
        private ControlType(string programmaticName) : base(programmaticName)
        {
        }

        /// <summary>
        /// Only Menu and MenuItem exist here, whereas UI Automation defines a ControlType for each
        /// kind of control.
        /// </summary>
        public static readonly ControlType Menu = new ControlType("ControlType.Menu");
        public static readonly ControlType MenuItem = new ControlType("ControlType.MenuItem");
    }

    public class ElementNotAvailableException : InvalidOperationException
    {
        public ElementNotAvailableException() : base("The element is not available.")
        {
        }
    }

    public abstract class Condition
    {
        internal abstract bool matches(AutomationElement element);
    }

    public class PropertyCondition : Condition
    {
        private readonly AutomationProperty m_Property;
        private readonly object m_Value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            m_Property = property;
            m_Value = value;
        }

        internal override bool matches(AutomationElement element)
        {
            return Equals(element.GetCurrentPropertyValue(m_Property), m_Value);
        }
    }

    public class AndCondition : Condition
    {
        private readonly Condition[] m_Conditions;

        public AndCondition(params Condition[] conditions)
        {
            m_Conditions = conditions;
        }

        internal override bool matches(AutomationElement element)
        {
            return m_Conditions.All(c => c.matches(element));
        }
    }

    public class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> m_Elements;

        internal AutomationElementCollection(List<AutomationElement> elements)
        {
            m_Elements = elements;
        }

        public int Count
        {
            get { return m_Elements.Count; }
        }

        public AutomationElement this[int index]
        {
            get { return m_Elements[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_Elements.GetEnumerator();
        }
    }

    /// <summary>
    /// One element of the tree. An element removed from the tree is gone: reading it throws
    /// ElementNotAvailableException, as it does for a closed window.
    /// </summary>
    public class AutomationElement
    {
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty("AutomationElementIdentifiers.ClassNameProperty");
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty("AutomationElementIdentifiers.AutomationIdProperty");
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");
        public static readonly AutomationProperty IsSelectionItemPatternAvailableProperty = new AutomationProperty("AutomationElementIdentifiers.IsSelectionItemPatternAvailableProperty");

        /// <summary>
        /// Guards the whole tree: the Lync stand-in changes it on one thread while handlers read it
        /// on others.
        /// </summary>
        internal static readonly object TreeLock = new object();

        /// <summary>
        /// The root's bounds are fixed at 1024 by 768 here, whereas UI Automation's root reports
        /// the real desktop.
        /// </summary>
        public static readonly AutomationElement RootElement = new AutomationElement("#32769", "Desktop", 0, new Rect(0, 0, 1024, 768));

        private AutomationElementInformation m_Information;
        private readonly List<AutomationElement> m_Children = new List<AutomationElement>();
        private AutomationElement m_Parent;
        internal SelectionItemPattern SelectionItem;

        internal AutomationElement(string className, string name, int processId, Rect boundingRectangle)
        {
            m_Information.ClassName = className;
            m_Information.Name = name;
            m_Information.ProcessId = processId;
            m_Information.BoundingRectangle = boundingRectangle;
        }

        public AutomationElementInformation Current
        {
            get
            {
                lock (TreeLock)
                {
                    if (!isAlive())
                    {
                        throw new ElementNotAvailableException();
                    }
                    return m_Information;
                }
            }
        }

        internal string AutomationId
        {
            set { m_Information.AutomationId = value; }
        }

        internal ControlType ControlType
        {
            set { m_Information.ControlType = value; }
        }

        internal AutomationElement Parent
        {
            get { return m_Parent; }
        }

        private bool isAlive()
        {
            AutomationElement element = this;
            while (element.m_Parent != null)
            {
                element = element.m_Parent;
            }
            return element == RootElement;
        }

        internal void addChild(AutomationElement child)
        {
            lock (TreeLock)
            {
                child.m_Parent = this;
                m_Children.Add(child);
            }
        }

        internal void remove()
        {
            lock (TreeLock)
            {
                if (m_Parent != null)
                {
                    m_Parent.m_Children.Remove(this);
                    m_Parent = null;
                }
            }
        }

        internal AutomationElement[] children()
        {
            lock (TreeLock)
            {
                return m_Children.ToArray();
            }
        }

        /// <summary>
        /// Only these four properties can be read; any other throws ArgumentException, whereas UI
        /// Automation answers for each property it defines.
        /// </summary>
        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            AutomationElementInformation current = Current;
            if (property == ClassNameProperty)
            {
                return current.ClassName;
            }
            if (property == AutomationIdProperty)
            {
                return current.AutomationId;
            }
            if (property == ControlTypeProperty)
            {
                return current.ControlType;
            }
            if (property == IsSelectionItemPatternAvailableProperty)
            {
                return SelectionItem != null;
            }
            throw new ArgumentException("Unsupported property " + property);
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            if (pattern == SelectionItemPattern.Pattern && SelectionItem != null)
            {
                return SelectionItem;
            }
            throw new InvalidOperationException("Unsupported pattern " + pattern);
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            List<AutomationElement> found = new List<AutomationElement>();
            lock (TreeLock)
            {
                if (!isAlive())
                {
                    throw new ElementNotAvailableException();
                }
                if ((scope & TreeScope.Element) != 0 && condition.matches(this))
                {
                    found.Add(this);
                }
                if ((scope & (TreeScope.Children | TreeScope.Descendants)) != 0)
                {
                    foreach (AutomationElement child in m_Children)
                    {
                        TreeScope childScope = (scope & TreeScope.Descendants) != 0 ? TreeScope.Subtree : TreeScope.Element;
                        foreach (AutomationElement element in child.FindAll(childScope, condition))
                        {
                            found.Add(element);
                        }
                    }
                }
            }
            return new AutomationElementCollection(found);
        }
    }

    /// <summary>
    /// Holds only some of the properties that UI Automation's struct of this name has.
    /// </summary>
    public struct AutomationElementInformation
    {
        public string Name { get; internal set; }
        public string ClassName { get; internal set; }
        public string AutomationId { get; internal set; }
        public ControlType ControlType { get; internal set; }
        public int ProcessId { get; internal set; }
        public Rect BoundingRectangle { get; internal set; }
        public bool IsOffscreen { get; internal set; }
    }

    public class TreeWalker
    {
        /// <summary>
        /// Both walkers here are the same plain walker over the whole tree; UI Automation's control
        /// view skips elements that are not controls.
        /// </summary>
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        public static readonly TreeWalker RawViewWalker = new TreeWalker();

        public AutomationElement GetParent(AutomationElement element)
        {
            lock (AutomationElement.TreeLock)
            {
                return element.Parent;
            }
        }

        public AutomationElement GetFirstChild(AutomationElement element)
        {
            return element.children().FirstOrDefault();
        }

        public AutomationElement GetNextSibling(AutomationElement element)
        {
            lock (AutomationElement.TreeLock)
            {
                if (element.Parent == null)
                {
                    return null;
                }
                AutomationElement[] siblings = element.Parent.children();
                int index = Array.IndexOf(siblings, element);
                return index + 1 < siblings.Length ? siblings[index + 1] : null;
            }
        }
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("SelectionItemPatternIdentifiers.Pattern");

        /// <summary>
        /// Current is a plain field here, and the pattern has none of the Select, AddToSelection or
        /// RemoveFromSelection methods that UI Automation's has.
        /// </summary>
        public SelectionItemPatternInformation Current;
    }

    public struct SelectionItemPatternInformation
    {
        public bool IsSelected { get; internal set; }
    }

    /// <summary>
    /// Only a static holder of InvokedEvent; UI Automation's InvokePattern is a class whose
    /// instances also have an Invoke method.
    /// </summary>
    public static class InvokePattern
    {
        public static readonly AutomationEvent InvokedEvent = new AutomationEvent("InvokePatternIdentifiers.InvokedEvent");
    }

    public class AutomationEventArgs : EventArgs
    {
        public AutomationEventArgs(AutomationEvent eventId)
        {
            EventId = eventId;
        }

        public AutomationEvent EventId { get; private set; }
    }

    public class AutomationFocusChangedEventArgs : AutomationEventArgs
    {
        /// <summary>
        /// EventId is null here; in UI Automation, focus-change arguments carry
        /// AutomationElement.AutomationFocusChangedEvent.
        /// </summary>
        internal AutomationFocusChangedEventArgs() : base(null)
        {
        }
    }

    public delegate void AutomationEventHandler(object sender, AutomationEventArgs e);

    public delegate void AutomationFocusChangedEventHandler(object sender, AutomationFocusChangedEventArgs e);

    /// <summary>
    /// Keeps the handlers that are added and calls them when the Lync stand-in raises an event,
    /// on the thread that raises it.
    /// </summary>
    public static class Automation
    {
        private class EventRegistration
        {
            public AutomationEvent Event;
            public AutomationElement Element;
            public TreeScope Scope;
            public AutomationEventHandler Handler;
        }

        private static readonly List<AutomationFocusChangedEventHandler> s_FocusHandlers = new List<AutomationFocusChangedEventHandler>();
        private static readonly List<EventRegistration> s_EventHandlers = new List<EventRegistration>();

        public static void AddAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler handler)
        {
            lock (s_FocusHandlers)
            {
                s_FocusHandlers.Add(handler);
            }
        }

        /// <summary>
        /// Null arguments are stored as given here; UI Automation throws ArgumentNullException for
        /// them.
        /// </summary>
        public static void AddAutomationEventHandler(AutomationEvent eventId, AutomationElement element, TreeScope scope, AutomationEventHandler handler)
        {
            lock (s_FocusHandlers)
            {
                s_EventHandlers.Add(new EventRegistration { Event = eventId, Element = element, Scope = scope, Handler = handler });
            }
        }

        public static void RemoveAllEventHandlers()
        {
            lock (s_FocusHandlers)
            {
                s_FocusHandlers.Clear();
                s_EventHandlers.Clear();
            }
        }

        internal static void raiseFocusChanged(AutomationElement element)
        {
            AutomationFocusChangedEventHandler[] handlers;
            lock (s_FocusHandlers)
            {
                handlers = s_FocusHandlers.ToArray();
            }
            // Handlers run synchronously one after another, and an exception from one skips the
            // rest; UI Automation calls handlers on threads of its own.
            foreach (AutomationFocusChangedEventHandler handler in handlers)
            {
                handler(element, new AutomationFocusChangedEventArgs());
            }
        }

        internal static void raiseEvent(AutomationEvent eventId, AutomationElement element)
        {
            List<AutomationEventHandler> handlers = new List<AutomationEventHandler>();
            lock (s_FocusHandlers)
            {
                foreach (EventRegistration registration in s_EventHandlers.Where(r => r.Event == eventId))
                {
                    if (covers(registration, element))
                    {
                        handlers.Add(registration.Handler);
                    }
                }
            }
            foreach (AutomationEventHandler handler in handlers)
            {
                handler(element, new AutomationEventArgs(eventId));
            }
        }

        private static bool covers(EventRegistration registration, AutomationElement element)
        {
            int depth = 0;
            for (AutomationElement current = element; current != null; current = current.Parent, depth++)
            {
                if (current == registration.Element)
                {
                    TreeScope needed = depth == 0 ? TreeScope.Element : depth == 1 ? TreeScope.Children | TreeScope.Descendants : TreeScope.Descendants;
                    return (registration.Scope & needed) != 0;
                }
            }
            return false;
        }
    }
}
