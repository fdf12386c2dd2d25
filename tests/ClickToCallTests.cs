using System;
using System.Collections.Generic;
using Xunit;

namespace LyncTests
{
    /// <summary>
    /// Click-to-call, through LyncBridgePrivate and the Lync stand-in's windows as the example
    /// joins them.
    /// </summary>
    public class ClickToCallTests : IDisposable
    {
        private readonly Host m_Host = new Host();

        public ClickToCallTests()
        {
            m_Host.Connect();
            m_Host.Lync("contact add group=Team|name=Ann Lee|uri=sip:ann@example.com|first=Ann|last=Lee|email=ann@example.com|WorkPhone=tel:+358101|MobilePhone=tel:+358404");
            m_Host.Lync("contact add group=Team|name=Bo Berg|uri=sip:bo@example.com|first=Bo|last=Berg|email=bo@example.com|WorkPhone=tel:+358202|HomePhone=tel:+358303");
        }

        /// <summary>
        /// Once Lync's menu is gone, the watcher hides the submenu, so the next test starts with
        /// none shown.
        /// </summary>
        public void Dispose()
        {
            m_Host.Lync("stop");
            Assert.True(Host.SubMenuHides());
            m_Host.Dispose();
        }

        /// <summary>
        /// Opens Lync's menu and hovers or clicks the product's item until the submenu shows the
        /// line given: the submenu handler starts a moment after the host is told Lync is
        /// connected.
        /// </summary>
        private List<string> openSubMenu(string menu, string action, string line)
        {
            Host.SubMenu();
            for (int i = 0; i < 20; i++)
            {
                m_Host.Lync(menu);
                m_Host.Lync(action + " Communicator S4B");
                List<string> lines = Host.SubMenuLines(line, 1000);
                if (lines.Count > 0)
                {
                    return lines;
                }
            }
            return new List<string>();
        }

        [Fact]
        public void NumberClickedInContactListMenuReachesHost()
        {
            List<string> lines = openSubMenu("menu list Bo Berg", "hover", "Bo Berg");

            Assert.Equal(new[] { "Bo Berg", "WorkPhone 1: +358202", "HomePhone 1: +358303" }, lines);
            Host.ClickSubMenuLine("HomePhone 1: +358303");
            m_Host.Expect("ContactFound +358303|Bo|Berg|Bo Berg");
        }

        [Fact]
        public void NumberClickedInConversationMenuReachesHost()
        {
            List<string> lines = openSubMenu("menu conversation Ann Lee", "click", "Ann Lee");

            Assert.Contains("MobilePhone 1: +358404", lines);
            Host.ClickSubMenuLine("MobilePhone 1: +358404");
            m_Host.Expect("ContactFound +358404|Ann|Lee|Ann Lee");
        }

        [Fact]
        public void NameNoContactHasGivesNotFoundLine()
        {
            List<string> lines = openSubMenu("menu conversation Cy Dale", "hover", "Contact not found yet, Lync may still be loading");

            Assert.Single(lines);
        }

        [Fact]
        public unsafe void TranslatedStringsChangeSubMenuTexts()
        {
            std.map strings = new std.map();
            strings["WorkPhone"] = "Työ";
            m_Host.Bridge.InitializeTranslatedStrings(&strings);
            try
            {
                Assert.NotEmpty(openSubMenu("menu list Ann Lee", "hover", "Työ 1: +358101"));
            }
            finally
            {
                strings.Clear();
                m_Host.Bridge.InitializeTranslatedStrings(&strings);
            }
        }
    }
}
