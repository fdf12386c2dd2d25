using System.Collections.Generic;
using System.Linq;
using LyncWrapper;
using Microsoft.Lync.Model;
using Stubs;
using Xunit;

namespace LyncTests
{
    /// <summary>
    /// The presence, number and contact cache rules that the bridge rests on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Rows show that an activity such as on-the-phone overrides Free. Away with activity Away
        /// gives AutomaticAway, but Away with no activity gives plain Away, and an unknown
        /// availability value gives None.
        /// </summary>
        [Theory]
        [InlineData(ContactAvailability.Free, "on-the-phone", Availability.InCall)]
        [InlineData(ContactAvailability.Busy, "in-a-meeting", Availability.InMeeting)]
        [InlineData(ContactAvailability.Away, "Away", Availability.AutomaticAway)]
        [InlineData(ContactAvailability.Away, "", Availability.Away)]
        [InlineData(ContactAvailability.DoNotDisturb, "", Availability.DoNotDisturb)]
        [InlineData((ContactAvailability)1234, "", Availability.None)]
        public void ActivityDecidesBeforeAvailability(ContactAvailability availability, string activity, Availability expected)
        {
            Assert.Equal(expected, LyncPresenceHelper.convertToAvailability(availability, activity));
        }

        [Fact]
        public void ContactKeepsPhoneNumbersByTypeInOrder()
        {
            LyncUser.Run("start");
            try
            {
                LyncUser.Run("contact add group=Team|name=Ann Lee|uri=sip:ann@example.com|first=Ann|last=Lee|email=ann@example.com"
                    + "|WorkPhone=tel:+358101;ext=22|WorkPhone=TEL:+358102%23|MobilePhone=tel:+358404|OtherPhone=sip:ann@example.com|HomePhone=tel:;phone-context=x");
                // The two Single calls also assert that there is exactly one group holding exactly
                // one contact.
                Contact contact = LyncClient.GetClient(false).ContactManager.Groups.Single().Single();

                Dictionary<string, Dictionary<int, string>> numbers = new LyncContact(contact).getNumbers();

                // Only the types with a usable number appear, in the order they were added: the
                // sip OtherPhone and the numberless HomePhone give no key.
                Assert.Equal(new[] { "WorkPhone", "MobilePhone" }, numbers.Keys);
                // Indexes count from 1 within each type: ;ext=22 is dropped, the upper-case TEL
                // scheme is accepted and %23 decodes to #.
                Assert.Equal(new Dictionary<int, string> { { 1, "+358101" }, { 2, "+358102#" } }, numbers["WorkPhone"]);
                Assert.Equal(new Dictionary<int, string> { { 1, "+358404" } }, numbers["MobilePhone"]);
            }
            finally
            {
                LyncUser.Run("stop");
            }
        }

        [Fact]
        public void ContactCacheFollowsContactsAddedRenamedMovedAndRemoved()
        {
            LyncUser.Run("start");
            try
            {
                // Team is there before the cache, Friends comes after it.
                LyncUser.Run("contact add group=Team|name=Bo Berg|uri=sip:bo@example.com|WorkPhone=tel:+358202");
                LyncContactContainer cache = new LyncContactContainer();
                cache.initialize(LyncClient.GetClient(false).ContactManager);
                Assert.Single(cache.getContactsForGivenDisplayName("Bo Berg"));

                LyncUser.Run("contact add group=Team|name=Ann Lee|uri=sip:ann@example.com|WorkPhone=tel:+358101");
                // Ann is added after initialize, so finding her shows that the cache also follows
                // later additions.
                Assert.Equal("sip:ann@example.com", cache.getContactsForGivenDisplayName("Ann Lee").Single().getUri());
                LyncUser.Run("contact remove group=Team|uri=sip:bo@example.com");
                Assert.Empty(cache.getContactsForGivenDisplayName("Bo Berg"));

                LyncUser.Run("contact rename uri=sip:ann@example.com|name=Ann Berg");
                Assert.Empty(cache.getContactsForGivenDisplayName("Ann Lee"));
                Assert.Single(cache.getContactsForGivenDisplayName("Ann Berg"));

                LyncUser.Run("contact uri uri=sip:ann@example.com|new=sip:ann.berg@example.com");
                Assert.Equal("sip:ann.berg@example.com", cache.getContactsForGivenDisplayName("Ann Berg").Single().getUri());

                // Adding the contact to Friends before removing it from Team keeps it cached
                // throughout; it only drops out of the cache once it is removed from its last
                // group.
                LyncUser.Run("contact add group=Friends|uri=sip:ann.berg@example.com");
                LyncUser.Run("contact remove group=Team|uri=sip:ann.berg@example.com");
                Assert.Single(cache.getContactsForGivenDisplayName("Ann Berg"));

                LyncUser.Run("contact remove group=Friends|uri=sip:ann.berg@example.com");
                Assert.Empty(cache.getContactsForGivenDisplayName("Ann Berg"));
                cache.uninitialize();
            }
            finally
            {
                LyncUser.Run("stop");
            }
        }
    }
}
