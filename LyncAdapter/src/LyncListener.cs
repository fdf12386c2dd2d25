using LyncWrapper;

namespace LyncAdapter
{
    /// <summary>
    /// The host's listener, handed in through LyncBridgePrivate.SetListener: what LyncWrapper
    /// reports reaches the host through it.
    /// </summary>
    public interface LyncListener
    {
        void LyncConnected(bool connected);

        void PresenceChanged(Availability presenceState);

        void ContactFound(MParticipant participant);

        void Message(string text, enMessageType type);

        void LyncComException(bool exception);
    }
}
