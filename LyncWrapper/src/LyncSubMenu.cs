using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace LyncWrapper
{
    /// <summary>
    /// The click-to-call popup shown beside the product's item in Lync's context menu: each
    /// contact's display name and numbers, or one line saying why there are none. It lives on the
    /// thread of SubMenuShowThread; calls from other threads are passed on to that thread.
    /// </summary>
    public class LyncSubMenu : Form
    {
        /// <summary>
        /// One line of the menu. It is not double-buffered: under Mono, a double-buffered control
        /// that is disposed on the finalizer thread, as the menu is at exit, ends the process.
        /// </summary>
        private class MenuLine : Button
        {
            public MenuLine(string text)
            {
                Text = text;
                DoubleBuffered = false;
                AutoSize = true;
                FlatStyle = FlatStyle.Flat;
                TextAlign = ContentAlignment.MiddleLeft;
            }
        }

        public delegate void phoneNumberClicked(string number, string displayName, string firstName, string lastName);

        public event phoneNumberClicked phoneNumberSunMenuClicked;

        private Dictionary<string, string> m_TranslatedStrings;

        private FlowLayoutPanel m_Lines;

        private Font m_NameFont;

        /// <summary>
        /// The translated strings may be null until the host gives them; the English defaults are
        /// shown until then.
        /// </summary>
        public LyncSubMenu(Dictionary<string, string> translatedStrings)
        {
            m_TranslatedStrings = translatedStrings;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            m_NameFont = new Font(Font, System.Drawing.FontStyle.Bold);
            m_Lines = new FlowLayoutPanel();
            m_Lines.FlowDirection = FlowDirection.TopDown;
            m_Lines.AutoSize = true;
            m_Lines.Padding = new Padding(4);
            Controls.Add(m_Lines);
        }

        public void setTranslatedStrings(Dictionary<string, string> translatedStrings)
        {
            m_TranslatedStrings = translatedStrings;
        }

        private string translate(string key, string english)
        {
            string text;
            if (m_TranslatedStrings != null && m_TranslatedStrings.TryGetValue(key, out text))
            {
                return text;
            }
            return english;
        }

        public void displayMenu(List<LyncContact> contacts, Rect parentRect, bool multiItemsSelected, bool sourceEventClick, bool noSearchResults)
        {
            // The caller's list is copied here, because the caller clears it for the next menu.
            List<LyncContact> shown = new List<LyncContact>(contacts);
            BeginInvoke(new Action(() => fill(shown, parentRect, multiItemsSelected, noSearchResults)));
        }

        private void fill(List<LyncContact> contacts, Rect parentRect, bool multiItemsSelected, bool noSearchResults)
        {
            while (m_Lines.Controls.Count > 0)
            {
                m_Lines.Controls[0].Dispose();
            }
            foreach (LyncContact contact in contacts)
            {
                MenuLine name = new MenuLine(contact.getDisplayName());
                name.Font = m_NameFont;
                name.FlatAppearance.BorderSize = 0;
                m_Lines.Controls.Add(name);
                foreach (KeyValuePair<string, Dictionary<int, string>> type in contact.getNumbers())
                {
                    foreach (KeyValuePair<int, string> number in type.Value)
                    {
                        MenuLine call = new MenuLine(translate(type.Key, type.Key) + " " + number.Key + ": " + number.Value);
                        string value = number.Value;
                        LyncContact owner = contact;
                        call.Click += (sender, e) => numberClicked(value, owner);
                        m_Lines.Controls.Add(call);
                    }
                }
            }
            if (contacts.Count == 0)
            {
                string reason;
                if (multiItemsSelected)
                {
                    reason = translate("MultipleContactsSelected", "More than one contact is selected");
                }
                else if (noSearchResults)
                {
                    reason = translate("ContactNotFoundYet", "Contact not found yet, Lync may still be loading");
                }
                else
                {
                    reason = translate("NoContactFound", "No contact found");
                }
                MenuLine line = new MenuLine(reason);
                line.FlatAppearance.BorderSize = 0;
                m_Lines.Controls.Add(line);
            }
            Location = new System.Drawing.Point((int)parentRect.Right, (int)parentRect.Top);
            Show();
        }

        private void numberClicked(string number, LyncContact contact)
        {
            phoneNumberClicked handler = phoneNumberSunMenuClicked;
            if (handler != null)
            {
                handler(number, contact.getDisplayName(), contact.getFirstName(), contact.getLastName());
            }
        }

        public void hideMenu()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(Hide));
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Answers whether the pointer is over the window; the watcher hides the menu when it is
        /// not.
        /// </summary>
        public bool canClose()
        {
            return Bounds.Contains(Cursor.Position);
        }
    }
}
