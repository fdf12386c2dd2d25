namespace LyncWrapper
{
    /// <summary>
    /// This is an interface for data distribution from LyncWrapper.
    /// </summary>
    public interface LyncListener
    {
        /// <summary>
        /// Connection for Lync is succesful.
        /// </summary>
        /// <param name="connected">
        /// Parameter connected indicates if connection to Lync is managed
        /// When connection is lost connected value is false.
        /// </param>
        void LyncConnected(bool connected);


        /// <summary>
        /// State of the Lync state has changed
        /// 
        /// Example: User changes their presence state
        /// </summary>
        /// <param name="presenceState">
        /// Parameter PresenceState must be Lync availability state.
        /// </param>
        void PresenceChanged(Availability presenceState);

        /// <summary>
        /// Requested by the user contact was found from the Directory 
        /// Service.
        /// </summary>
        /// <param name="participant">
        /// Parameter participant includes the information of the contact.
        /// </param>
        void ContactFound(MParticipant participant);

        /// <summary>
        /// Message from the lync wrapper object
        /// </summary>
        /// <param name="origin">
        /// Parameter origin indicates in which class message has 
        /// been generated.
        /// </param>
        /// <param name="text">
        /// Parameter text contains the message.
        /// </param>
        /// <param name="type">
        /// Parameter type contains the type of the message.
        /// </param>
        void Message(string origin, string text, MessageType type);

        /// <summary>
        /// Catches COM client exceptions from LyncWrapper
        /// </summary>
        /// <param name="exception">Indicates if a COM client exception has happened</param>
        void LyncComException(bool exception);

    }

    /// <summary>
    /// Message type used in messaging between LyncWrapper and Backtoback.
    /// 
    /// Happens in Message function. 
    /// 
    /// Lowest level
    /// MESSAGE_TRACE          // Message is a trace 
    /// MESSAGE_DEBUG          // Message is for debugging 
    /// MESSAGE_INFO           // Message is for informational
    /// MESSAGE_WARNING        // Recoverable error has happened in LyncWrapper
    /// MESSAGE_ERROR          // Error has occurred in LyncWrapper
    /// MESSAGE_FATAL          // Fatal failure has occured in LyncWrapper
    /// Highest level
    /// </summary>
    /// <example>
    /// Type should be fatal if something big has happened and users must know
    /// the Backtoback halts
    /// 
    /// Type should be error if something small has happened eg. participant is 
    /// not found.
    /// </example>
    public enum MessageType
    {
        /// <summary>
        /// Message is a trace
        /// </summary>
        MESSAGE_TRACE,
        /// <summary>
        /// Message is for debugging
        /// </summary>
        MESSAGE_DEBUG,
        /// <summary>
        /// Message is for informational
        /// </summary>
        MESSAGE_INFO,
        /// <summary>
        /// Recoverable error has happened in LyncWrapper
        /// </summary>
        MESSAGE_WARNING,
        /// <summary>
        /// Error has occurred in LyncWrapper, but recoverable
        /// </summary>
        MESSAGE_ERROR,
        /// <summary>
        /// Fatal failure has occured in LyncWrapper, we have no way to 
        /// recover.
        /// </summary>
        MESSAGE_FATAL,
    };
}
