/*
 * Holds a participant's number and names as plain settable properties, filled by the constructor
 * in the order number, first name, last name, display name.
 */
namespace LyncWrapper
{
    public class MParticipant
    {
        public MParticipant(string number, string firstName, string lastName, string displayName)
        {
            Number = number;
            FirstName = firstName;
            LastName = lastName;
            DisplayName = displayName;

        }
        public string Number { get; set; }
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string DisplayName{ get; set; }
    }
}
