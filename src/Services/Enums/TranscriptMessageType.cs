namespace AlneVia.Services.Enums
{
    /// <summary>
    /// Represents the role of the sender in the transcript for message styling
    /// </summary>
    public enum TranscriptMessageType
    {
        /// <summary>
        /// Message originates from the user
        /// </summary>
        User,

        /// <summary>
        /// Message originates from the assistant or another AI entity
        /// </summary>
        Assistant,

        /// <summary>
        /// Default message type without special styling
        /// </summary>
        Default
    }
}
